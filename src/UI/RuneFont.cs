/*
 * Builds the rune font at most once, on first use. It copies the embedded font into the cache
 * folder, creates a dynamic TextMeshPro asset from that file and keeps it only if it covers every
 * Probe glyph. The primary font is attached as a fallback. The result is cached even when it is
 * null, so failures are not retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TerraChat.UI
{
    /// <summary>
    /// Loads the embedded Noto Sans Runic font so tabs can show runic glyphs. Tabs retain Latin
    /// names if this optional font is unavailable.
    /// </summary>
    internal static class RuneFont
    {
        internal const string Probe = "\u16E9\u16D6\u16B7\u16DB\u16A6\u16D2\u16D7";
        private const string ResourceName = "TerraChat.Fonts.NotoSansRunic-Regular.ttf";
        private static bool s_resolved;
        private static TMP_FontAsset s_font;

        internal static TMP_FontAsset Get(TMP_FontAsset primary)
        {
            if (s_resolved) return s_font;
            // The flag is set before the attempt, so after any failure every later call returns
            // null straight away.
            s_resolved = true;
            try
            {
                string fontPath = ExtractFont();
                var font = fontPath == null ? null : TMP_FontAsset.CreateFontAsset(
                    fontPath, 0, 90, 9, GlyphRenderMode.SDFAA, 512, 512);
                uint[] missing;
                // Fallbacks are not searched, so the check proves the rune font itself has the
                // glyphs, and it adds them to the dynamic atlas.
                if (font != null && font.HasCharacters(Probe, out missing, false, true))
                {
                    font.name = "TerraChat Runes";
                    if (primary)
                        font.fallbackFontAssetTable = new List<TMP_FontAsset> { primary };
                    s_font = font;
                }
            }
            catch (Exception exc)
            {
                TerraChatPlugin.Log.LogWarning("TerraChat rune font could not be loaded: " + exc.Message);
                s_font = null;
            }
            TerraChatPlugin.Log.LogInfo(s_font
                ? "TerraChat rune tabs use the embedded Noto Sans Runic font."
                : "TerraChat rune font unavailable; tabs use Latin names.");
            return s_font;
        }

        private static string ExtractFont()
        {
            using (Stream source = typeof(RuneFont).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (source == null) return null;
                byte[] bytes = new byte[source.Length];
                // Read can return fewer bytes than asked for, so this loops until the buffer is
                // full or the stream ends.
                for (int offset = 0; offset < bytes.Length;)
                {
                    int count = source.Read(bytes, offset, bytes.Length - offset);
                    if (count <= 0) break;
                    offset += count;
                }
                string folder = Path.Combine(Paths.CachePath, "TerraChat");
                string path = Path.Combine(folder, "NotoSansRunic-Regular.ttf");
                Directory.CreateDirectory(folder);
                // The file is rewritten only when it is absent or its size differs; a same-sized
                // file is kept as is.
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                    File.WriteAllBytes(path, bytes);
                return path;
            }
        }
    }
}
