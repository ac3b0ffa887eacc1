// Engine stand-in (stubs/): plain headless replacement for the engine's fonts, answered from the machine's installed fonts; not the engine's code.
using System.Collections.Generic;
using System.Linq;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }

    public sealed class Font : Object
    {
        // The installed faces the requested names resolved to, in order (the first that has a glyph draws it).
        readonly List<SixLabors.Fonts.Font> _faces = new List<SixLabors.Fonts.Font>();

        public static string[] GetOSInstalledFontNames() =>
            SystemFonts.Families.Select(f => f.Name).Distinct().OrderBy(n => n, System.StringComparer.Ordinal).ToArray();

        // Names that are not installed are skipped; the font is named after the first installed one.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var font = new Font();
            foreach (string n in fontnames ?? new string[0])
            {
                if (string.IsNullOrEmpty(n) || !SystemFonts.TryGet(n, out FontFamily fam)) continue;
                if (font._faces.Count == 0) font.name = fam.Name;
                var styles = fam.GetAvailableStyles().ToList();
                font._faces.Add(fam.CreateFont(size, styles.Contains(SixLabors.Fonts.FontStyle.Regular) ? SixLabors.Fonts.FontStyle.Regular : styles[0]));
            }
            if (font._faces.Count == 0) font.name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            return font;
        }

        // A face "has" a character when it maps it to a real glyph, not the missing-glyph box.
        public bool HasCharacter(char c)
        {
            var cp = new CodePoint(c);
            foreach (var f in _faces)
                if (f.TryGetGlyphs(cp, out IReadOnlyList<Glyph> g) && g.Any(x => x.GlyphMetrics.GlyphId != 0)) return true;
            return false;
        }

        // Glyphs are not rasterised headless.
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }
}
