/*
 * Provides static font helpers. They build a WPF Typeface from a family name and an index into
 * that family's FamilyTypefaces, and compare typefaces by family name and by the text of their
 * stretch, weight and style. They also load two GlyphTypeface objects for drawing text. InitData
 * fills default_typeface and final_typeface and must run before either is read; both stay null
 * until then.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace WPFMindControls.Data
{
    /// <summary>
    /// 文字工具类
    /// </summary>
    public class FontUtil
    {
        /// <summary>
        /// Holds the glyph data for the default family and for a second family, both loaded in
        /// InitData.
        /// </summary>
        public static GlyphTypeface default_typeface;
        public static GlyphTypeface final_typeface;

        public static double DefaultFontSize = 14;

        public static FontFamily DefaultFontFamily = new FontFamily("SimSun");

        /// <summary>
        /// 同一行的文字，默认多行间的间隔：6 像素
        /// </summary>
        public static double DefaultLineGap = 6;

        /// <summary>
        /// 根据tyepface 获取到 familyTypeface
        /// </summary>
        public static FamilyTypeface GetFamilyTypeface(Typeface typeface)
        {
            // Copies only stretch, weight and style; the family itself is not carried over.
            return new FamilyTypeface() {Stretch = typeface.Stretch, Weight = typeface.Weight, Style = typeface.Style};
        }

        public static Typeface CreateTypeface(string fontName,int fontStyleIndex)
        {
            try
            {
                var fntFamily = new FontFamily(fontName);
                var fntFamilyTypefaces = fntFamily.FamilyTypefaces;
                // An index past the end falls back to the family's first typeface.
                if (fontStyleIndex >= fntFamilyTypefaces.Count)
                {
                    fontStyleIndex = 0;
                }
                FamilyTypeface fntFamilyTypeface = fntFamilyTypefaces[fontStyleIndex];
                Typeface typeface = new Typeface(fntFamily, fntFamilyTypeface.Style, fntFamilyTypeface.Weight,fntFamilyTypeface.Stretch);
                return typeface;
            }
            catch (Exception e)
            {
                // Any failure, such as indexing an empty typeface list, returns null, so callers
                // must check the result.
                return null;
            }
        }

        public static bool TypeFaceEquals(Typeface typeface1,Typeface typeface2)
        {
            if (typeface1 == null || typeface2 == null)
            {
                return false;
            }
            // Properties are compared by their string forms, so two typefaces match when the
            // family source, stretch, weight and style all read the same. A null argument on
            // either side gives false.
            if (typeface1.FontFamily.Source.Equals(typeface2.FontFamily.Source))
            {
                if (typeface1.Stretch.ToString().Equals(typeface2.Stretch.ToString()))
                {
                    if (typeface1.Weight.ToString().Equals(typeface2.Weight.ToString()))
                    {
                        if (typeface1.Style.ToString().Equals(typeface2.Style.ToString()))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static bool TypeFaceEquals(Typeface typeface, string fontName, int fontStyleIndex)
        {
            // Matches when the family name equals fontName and the face at fontStyleIndex in that
            // family has the same stretch, weight and style text. An index past the end falls back
            // to 0, as in CreateTypeface.
            if (typeface.FontFamily.Source.Equals(fontName))
            {
                var fntFamilyTypefaces = typeface.FontFamily.FamilyTypefaces;
                if (fontStyleIndex >= fntFamilyTypefaces.Count)
                {
                    fontStyleIndex = 0;
                }
                FamilyTypeface fntFamilyTypeface = fntFamilyTypefaces[fontStyleIndex];
                if (typeface.Stretch.ToString().Equals(fntFamilyTypeface.Stretch.ToString()))
                {
                    if (typeface.Weight.ToString().Equals(fntFamilyTypeface.Weight.ToString()))
                    {
                        if (typeface.Style.ToString().Equals(fntFamilyTypeface.Style.ToString()))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 初始化方法，获取展示文字的 GlyphTypeface
        /// </summary>
        public static void InitData()
        {
            FamilyTypeface family_typeface = FontUtil.DefaultFontFamily.FamilyTypefaces[0];
            var default_font_face = new Typeface(
                DefaultFontFamily,
                family_typeface.Style,
                family_typeface.Weight,
                family_typeface.Stretch);
            // Throws ArgumentException when the first face of the default family has no glyph
            // data, so a missing font fails here rather than later when text is drawn.
            if (!default_font_face.TryGetGlyphTypeface(out default_typeface))
                throw new ArgumentException("GlyphTypeface");

            var final_font = new FontFamily("Arial Unicode");
            family_typeface = final_font.FamilyTypefaces[0];
            var final_font_face = new Typeface(
                final_font,
                family_typeface.Style,
                family_typeface.Weight,
                family_typeface.Stretch);
            if (!final_font_face.TryGetGlyphTypeface(out final_typeface))
                throw new ArgumentException("GlyphTypeface");
        }
    }

}
