// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal font support for PDF output and AutoFit. PDFsharp 6 (its .NET Standard build) reads no
// system font by itself, so this resolver maps every family asked for (Calibri, Arial, Times New
// Roman, Courier New, ...) to a TrueType file found on the machine: the Windows font itself when
// present, else a metric-compatible one (Carlito for Calibri from Debian's fonts-crosextra-
// carlito, Liberation for Arial, Times New Roman and Courier New from fonts-liberation), else
// DejaVu (fonts-dejavu-core, condensed for Calibri, whose letters are narrow).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace GemBox.Spreadsheet.Internal
{
    internal sealed class SystemFontResolver : IFontResolver
    {
        private static readonly object Gate = new object();
        private static bool _installed;
        private static Dictionary<string, string> _files;
        private readonly ConcurrentDictionary<string, byte[]> _data = new ConcurrentDictionary<string, byte[]>();

        private enum Kind { Calibri, Sans, Serif, Mono }

        // Regular, bold, italic, bold italic, in order of preference.
        private static readonly Dictionary<Kind, string[][]> Candidates = new Dictionary<Kind, string[][]>
        {
            [Kind.Calibri] = new[]
            {
                new[] { "calibri.ttf", "Carlito-Regular.ttf", "DejaVuSansCondensed.ttf", "LiberationSansNarrow-Regular.ttf", "LiberationSans-Regular.ttf" },
                new[] { "calibrib.ttf", "Carlito-Bold.ttf", "DejaVuSansCondensed-Bold.ttf", "LiberationSansNarrow-Bold.ttf", "LiberationSans-Bold.ttf" },
                new[] { "calibrii.ttf", "Carlito-Italic.ttf", "DejaVuSansCondensed-Oblique.ttf", "LiberationSansNarrow-Italic.ttf", "LiberationSans-Italic.ttf" },
                new[] { "calibriz.ttf", "Carlito-BoldItalic.ttf", "DejaVuSansCondensed-BoldOblique.ttf", "LiberationSansNarrow-BoldItalic.ttf", "LiberationSans-BoldItalic.ttf" },
            },
            [Kind.Sans] = new[]
            {
                new[] { "arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf" },
                new[] { "arialbd.ttf", "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf" },
                new[] { "ariali.ttf", "LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf" },
                new[] { "arialbi.ttf", "LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf" },
            },
            [Kind.Serif] = new[]
            {
                new[] { "times.ttf", "LiberationSerif-Regular.ttf", "DejaVuSerif.ttf" },
                new[] { "timesbd.ttf", "LiberationSerif-Bold.ttf", "DejaVuSerif-Bold.ttf" },
                new[] { "timesi.ttf", "LiberationSerif-Italic.ttf", "DejaVuSerif-Italic.ttf" },
                new[] { "timesbi.ttf", "LiberationSerif-BoldItalic.ttf", "DejaVuSerif-BoldItalic.ttf" },
            },
            [Kind.Mono] = new[]
            {
                new[] { "cour.ttf", "LiberationMono-Regular.ttf", "DejaVuSansMono.ttf" },
                new[] { "courbd.ttf", "LiberationMono-Bold.ttf", "DejaVuSansMono-Bold.ttf" },
                new[] { "couri.ttf", "LiberationMono-Italic.ttf", "DejaVuSansMono-Oblique.ttf" },
                new[] { "courbi.ttf", "LiberationMono-BoldItalic.ttf", "DejaVuSansMono-BoldOblique.ttf" },
            },
        };

        /// <summary>Installs this resolver unless the program already set one; false when no font file exists.</summary>
        internal static bool EnsureInstalled()
        {
            lock (Gate)
            {
                if (!_installed)
                {
                    _installed = true;
                    if (GlobalFontSettings.FontResolver == null && AnyFont)
                        GlobalFontSettings.FontResolver = new SystemFontResolver();
                }
                return GlobalFontSettings.FontResolver != null;
            }
        }

        internal static bool AnyFont => Files.Count > 0 && Candidates.Values.Any(k => k[0].Any(Files.ContainsKey));

        private static Dictionary<string, string> Files
        {
            get
            {
                if (_files != null) return _files;
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var dirs = new List<string> { "/usr/share/fonts", "/usr/local/share/fonts",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "", ".fonts") };
                try
                {
                    var win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    if (!string.IsNullOrEmpty(win)) dirs.Add(win);
                }
                catch (Exception) { }
                foreach (var dir in dirs.Where(Directory.Exists))
                {
                    try
                    {
                        foreach (var f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                        {
                            var name = Path.GetFileName(f);
                            if (!found.ContainsKey(name)) found[name] = f;
                        }
                    }
                    catch (Exception) { }
                }
                return _files = found;
            }
        }

        private static Kind KindOf(string family)
        {
            var f = (family ?? "").ToLowerInvariant();
            if (f.Length == 0 || f.Contains("calibri") || f.Contains("carlito") || f.Contains("segoe") || f.Contains("tahoma") || f.Contains("candara"))
                return Kind.Calibri;
            if (f.Contains("mono") || f.Contains("courier") || f.Contains("consolas") || f.Contains("lucida console")) return Kind.Mono;
            if (f.Contains("times") || f.Contains("serif") && !f.Contains("sans") || f.Contains("cambria") || f.Contains("georgia") || f.Contains("garamond") || f.Contains("book antiqua"))
                return Kind.Serif;
            return Kind.Sans;
        }

        private static string Find(Kind kind, int style) =>
            Candidates[kind][style].Select(n => Files.TryGetValue(n, out var p) ? p : null).FirstOrDefault(p => p != null);

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var kinds = new[] { KindOf(familyName), Kind.Calibri, Kind.Sans, Kind.Serif, Kind.Mono };
            foreach (var kind in kinds)
            {
                var style = (bold ? 1 : 0) + (italic ? 2 : 0);
                var path = Find(kind, style);
                if (path != null) return new FontResolverInfo(path);
                // Same family without the style, simulated.
                if (italic && bold && (path = Find(kind, 1)) != null) return new FontResolverInfo(path, false, true);
                if (italic && bold && (path = Find(kind, 2)) != null) return new FontResolverInfo(path, true, false);
                if ((path = Find(kind, 0)) != null) return new FontResolverInfo(path, bold, italic);
            }
            return null;
        }

        public byte[] GetFont(string faceName) => _data.GetOrAdd(faceName, File.ReadAllBytes);
    }

    /// <summary>Width of text in a cell's font, in points.</summary>
    internal static class TextMeasurer
    {
        [ThreadStatic] private static XGraphics _gfx;
        private static readonly ConcurrentDictionary<string, XFont> FontCache = new ConcurrentDictionary<string, XFont>();

        internal static XFont FontOf(StyleData s, double scale = 1.0)
        {
            var size = Math.Max(1.0, s.FontSize / 20.0 * scale);
            var style = (s.IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (s.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular);
            var key = s.FontName + "|" + size.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + (int)style;
            return FontCache.GetOrAdd(key, _ => new XFont(string.IsNullOrEmpty(s.FontName) ? "Calibri" : s.FontName, size, style));
        }

        internal static double WidthInPoints(string text, StyleData s)
        {
            var longest = 0.0;
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                longest = Math.Max(longest, LineWidth(line, s));
            return longest;
        }

        private static double LineWidth(string line, StyleData s)
        {
            if (line.Length == 0) return 0;
            if (SystemFontResolver.EnsureInstalled())
            {
                try
                {
                    if (_gfx == null)
                        _gfx = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
                    return _gfx.MeasureString(line, FontOf(s)).Width;
                }
                catch (Exception)
                {
                    // No usable font: fall back to an estimate.
                }
            }
            return line.Length * s.FontSize / 20.0 * (s.IsBold ? 0.58 : 0.52);
        }
    }
}
