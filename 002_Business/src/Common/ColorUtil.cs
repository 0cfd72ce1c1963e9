/*
 * Converts between System.Drawing colors and hex strings.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace Common
{
    public static class ColorUtil
    {
        /// <summary>
        /// 不透明颜色为"#RRGGBB"，其余为"#AARRGGBB"
        /// </summary>
        public static string ColorToHex(Color color)
        {
            return color.A == 255 ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// 读取"#RRGGBB"或"#AARRGGBB"，"#"可省略
        /// </summary>
        public static Color HexToColor(string hex)
        {
            // Values of up to six digits get alpha 0xFF OR-ed in, so "FF0000" becomes opaque red,
            // while "80FF0000" keeps alpha 0x80.
            var value = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
            return hex.TrimStart('#').Length <= 6 ? Color.FromArgb((int)(0xFF000000 | value)) : Color.FromArgb((int)value);
        }
    }
}
