// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// A colour is an RGB triple; the default value is "no colour" (automatic).
using System;

namespace GemBox.Spreadsheet
{
    public struct SpreadsheetColor : IEquatable<SpreadsheetColor>
    {
        private readonly int _rgb; // 0 = empty; otherwise 0x1RRGGBB

        private SpreadsheetColor(int r, int g, int b)
        {
            _rgb = 0x1000000 | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF);
        }

        public static SpreadsheetColor FromArgb(int red, int green, int blue)
        {
            if (red < 0 || red > 255 || green < 0 || green > 255 || blue < 0 || blue > 255)
                throw new ArgumentOutOfRangeException(nameof(red), "Colour components are 0 to 255.");
            return new SpreadsheetColor(red, green, blue);
        }

        public static SpreadsheetColor FromName(ColorName colorName)
        {
            switch (colorName)
            {
                case ColorName.Accent2: return new SpreadsheetColor(0xED, 0x7D, 0x31);
                case ColorName.Black: return new SpreadsheetColor(0, 0, 0);
                case ColorName.Blue: return new SpreadsheetColor(0x00, 0x70, 0xC0);
                case ColorName.DarkGray: return new SpreadsheetColor(0xA9, 0xA9, 0xA9);
                case ColorName.DarkGreen: return new SpreadsheetColor(0x00, 0x64, 0x00);
                case ColorName.Gold: return new SpreadsheetColor(0xFF, 0xD7, 0x00);
                case ColorName.Gray: return new SpreadsheetColor(0x80, 0x80, 0x80);
                case ColorName.GrayDark: return new SpreadsheetColor(0x59, 0x59, 0x59);
                case ColorName.Green: return new SpreadsheetColor(0x00, 0x80, 0x00);
                case ColorName.LightCyan: return new SpreadsheetColor(0xE0, 0xFF, 0xFF);
                case ColorName.LightGray: return new SpreadsheetColor(0xD3, 0xD3, 0xD3);
                case ColorName.LightGreen: return new SpreadsheetColor(0x92, 0xD0, 0x50);
                case ColorName.LightRed: return new SpreadsheetColor(0xFF, 0x7C, 0x80);
                case ColorName.LightSalmon: return new SpreadsheetColor(0xFF, 0xA0, 0x7A);
                case ColorName.MediumBlue: return new SpreadsheetColor(0x00, 0x00, 0xCD);
                case ColorName.Navy: return new SpreadsheetColor(0x00, 0x00, 0x80);
                case ColorName.Orange: return new SpreadsheetColor(0xFF, 0xA5, 0x00);
                case ColorName.White: return new SpreadsheetColor(0xFF, 0xFF, 0xFF);
            }
            var index = (int)colorName;
            if (index >= 8 && index < 64)
            {
                var rgb = Internal.Palette.LegacyRgb(index);
                return new SpreadsheetColor(rgb[0], rgb[1], rgb[2]);
            }
            return new SpreadsheetColor(0, 0, 0);
        }

        internal bool IsEmpty => _rgb == 0;
        internal byte R => (byte)(_rgb >> 16);
        internal byte G => (byte)(_rgb >> 8);
        internal byte B => (byte)_rgb;
        internal byte[] ToRgbBytes() => new[] { R, G, B };

        internal static SpreadsheetColor FromRgbBytes(byte[] rgb)
        {
            if (rgb == null || rgb.Length < 3) return default;
            var o = rgb.Length == 4 ? 1 : 0;
            return new SpreadsheetColor(rgb[o], rgb[o + 1], rgb[o + 2]);
        }

        public bool Equals(SpreadsheetColor other) => _rgb == other._rgb;
        public override bool Equals(object obj) => obj is SpreadsheetColor c && Equals(c);
        public override int GetHashCode() => _rgb;
        public override string ToString() => IsEmpty ? "Empty" : $"#{R:X2}{G:X2}{B:X2}";
    }
}
