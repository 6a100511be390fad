/*
 * Stores private messages as JSON lines, one file per character key, under the folder given to the
 * constructor. Load and Append both resolve the path through FileFor, so a key always maps to the
 * same file. Append writes one compact object per message, creating the folder first. It trims the
 * file back to its newest MaxEntries lines only after the file passes a size bound. Load parses
 * line by line, drops lines that fail to parse, and returns at most the newest MaxEntries entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TerraChat.Chat
{
    /// <summary>A private message as stored on disk.</summary>
    public sealed class PmEntry
    {
        public long Ts;
        public string From;
        public string To;
        public string Text;
        public bool Outgoing;
    }

    /// <summary>
    /// Private-message history on disk, kept per character:
    /// `<characterKey>.jsonl`, one message per line.
    /// Append trims the file to its last MaxEntries lines once it grows
    /// past a bound.
    /// </summary>
    public sealed class PmHistory
    {
        public const int MaxEntries = 500;
        readonly string folder;

        public PmHistory(string folder) { this.folder = folder; }

        /// <summary>
        /// Every character other than a letter, a digit, '-' or '_' becomes '_', so "Al ice/1"
        /// gives "Al_ice_1.jsonl". A null or empty key gives "unknown.jsonl".
        /// </summary>
        public string FileFor(string characterKey)
        {
            StringBuilder sb = new StringBuilder();
            string key = characterKey ?? string.Empty;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return Path.Combine(folder, (sb.Length > 0 ? sb.ToString() : "unknown") + ".jsonl");
        }

        public List<PmEntry> Load(string characterKey)
        {
            List<PmEntry> result = new List<PmEntry>();
            string file = FileFor(characterKey);
            if (!File.Exists(file)) return result;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                try
                {
                    JObject o = JObject.Parse(line);
                    // A missing "ts" reads as 0 and a missing "out" reads as false. Missing
                    // strings stay null.
                    result.Add(new PmEntry {
                        Ts = (long?)o["ts"] ?? 0,
                        From = (string)o["from"],
                        To = (string)o["to"],
                        Text = (string)o["text"],
                        Outgoing = (bool?)o["out"] ?? false
                    });
                }
                catch { /* a torn line is skipped */ }
            }
            // Only the newest MaxEntries entries are kept: with 620 parsed entries, the first 120
            // are skipped.
            return result.Skip(Math.Max(0, result.Count - MaxEntries)).ToList();
        }

        public void Append(string characterKey, PmEntry entry)
        {
            Directory.CreateDirectory(folder);
            string file = FileFor(characterKey);
            JObject o = new JObject {
                ["ts"] = entry.Ts,
                ["from"] = entry.From,
                ["to"] = entry.To,
                ["text"] = entry.Text,
                ["out"] = entry.Outgoing
            };
            File.AppendAllText(file, o.ToString(Formatting.None) + "\n", Encoding.UTF8);

            // Both limits must be passed before the file is rewritten: over 256 KiB, and more than
            // 1000 lines. The rewrite keeps the last 500 lines and writes UTF-8 without a byte
            // order mark.
            if (new FileInfo(file).Length > 256 * 1024)
            {
                string[] all = File.ReadAllLines(file, Encoding.UTF8);
                if (all.Length > MaxEntries * 2)
                    File.WriteAllLines(file, all.Skip(all.Length - MaxEntries).ToArray(), new UTF8Encoding(false));
            }
        }
    }
}
