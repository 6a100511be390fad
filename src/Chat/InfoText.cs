using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TerraChat.Chat
{
    /// <summary>
    /// A server-pushed information box in dialog format. A line that does
    /// not start with a digit, "-" or "!" is a heading and is rendered gold
    /// with spacing before it; other lines are body text.
    /// </summary>
    public sealed class InfoText
    {
        /// <summary>
        /// Lowercase in Ranks.GoldColor; the two are the same gold written twice.
        /// </summary>
        public const string HeadingColor = "#FFD479";

        public InfoText(string title, IEnumerable<string> lines)
        {
            Title = string.IsNullOrEmpty(title) ? "TerraChat" : title;
            Lines = new List<string>();
            if (lines != null)
                foreach (string line in lines)
                    Lines.Add(line ?? string.Empty);
        }

        public string Title { get; }
        public List<string> Lines { get; }

        /// <summary>
        /// Builds an info box from a `window` protocol frame. Returns null
        /// when the frame carries nothing displayable.
        /// </summary>
        public static InfoText FromFrame(JObject frame)
        {
            if (frame == null) return null;
            var lines = new List<string>();
            var ls = frame["lines"] as JArray;
            if (ls != null)
                foreach (JToken l in ls)
                    lines.Add(l.Type == JTokenType.Null ? string.Empty : l.ToString());
            // A frame with a title but no lines gives null, yet ["", null] still counts as two
            // lines and gives a box.
            if (lines.Count == 0) return null;
            return new InfoText((string)frame["title"], lines);
        }

        public static bool IsHeading(string line)
        {
            // Blank or whitespace lines are never headings, so "1. x", "- x" and "!x" are body
            // while "Rules" is a heading.
            return !string.IsNullOrWhiteSpace(line) && !char.IsDigit(line[0]) && line[0] != '-' && line[0] != '!';
        }

        /// <summary>
        /// The body as rich text ready for a TMP label: headings in gold
        /// with spacing before them; lines cleaned of control characters
        /// and trailing whitespace.
        /// </summary>
        public string ToRichText()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Lines.Count; i++)
            {
                // Cleaning comes before IsHeading, so the heading test sees the text as it will be
                // shown.
                string line = ChatState.Clean(Lines[i]).TrimEnd();
                if (i > 0) sb.Append('\n');
                if (IsHeading(line))
                {
                    // Skipped for the first line so a leading heading gets no gap above it; the
                    // half-size space makes a short blank row.
                    if (i > 0) sb.Append("<size=50%> </size>\n"); // blank line before
                    sb.Append("<b><color=").Append(HeadingColor).Append('>').Append(line).Append("</color></b>");
                }
                else
                {
                    sb.Append(line);
                }
            }
            return sb.ToString();
        }
    }
}
