/*
 * Font helpers for the editor: static defaults for size, family and line gap, builders that turn a
 * family name plus typeface index into a Typeface, and comparisons that match typefaces by family
 * source and the text of stretch, weight and style. InitData must run before default_typeface or
 * final_typeface are read. It fills both, taking the first typeface of the default family and
 * loading the bundled math font through CreateFont.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Data
{
    /// <summary>
    /// Plain mutable holder whose Value reads and writes the one stored field with no checks.
    /// </summary>
    public class SecurityCriticalDataForMultipleGetAndSet<T>
    {
        private T _value;

        public SecurityCriticalDataForMultipleGetAndSet(T value)
        {
            _value = value;
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
    }

    public class FontUtil
    {
        public static double DefaultFontSize = 14;
        public static FontFamily DefaultFontFamily = new FontFamily("SimSun");
        public static double DefaultLineGap = 6;
        /// <summary>
        /// Both glyph typefaces stay null until InitData succeeds.
        /// </summary>
        public static GlyphTypeface default_typeface;
        public static GlyphTypeface final_typeface;
        /// <summary>
        /// Copies only stretch, weight and style into a new FamilyTypeface; the family itself is
        /// not carried over.
        /// </summary>
        public static FamilyTypeface GetFamilyTypeface(Typeface typeface)
        {
            FamilyTypeface ftf = new FamilyTypeface();
            ftf.Stretch = typeface.Stretch;
            ftf.Weight = typeface.Weight;
            ftf.Style = typeface.Style;
            return ftf;
        }

        public static Typeface CreateTypeface(string fontName, int fontStyleIndex)
        {
            try
            {
                FontFamily fontFamily = new FontFamily(fontName);

                FamilyTypefaceCollection ftc = fontFamily.FamilyTypefaces;
                // Any index at or past the count falls back to the first typeface, so index 5 on a
                // family with 2 faces gives face 0; any exception inside the try yields null
                // instead of propagating.
                if (fontStyleIndex >= ftc.Count)
                {
                    fontStyleIndex = 0;
                }
                FamilyTypeface ftf = ftc[fontStyleIndex];
                return new Typeface(fontFamily, ftf.Style, ftf.Weight, ftf.Stretch);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Null on either side counts as unequal. Stretch, weight and style are compared by their
        /// ToString text, so two faces match only when the family source and all three texts agree.
        /// </summary>
        public static bool TypeFaceEquals(Typeface typeface1, Typeface typeface2)
        {
            if (typeface1 == null || typeface2 == null)
            {
                return false;
            }
            if (typeface1.FontFamily.Source.Equals(typeface2.FontFamily.Source))
            {
                if (typeface1.Stretch.ToString().Equals(typeface2.Stretch.ToString()))
                {
                    if (typeface1.Weight.ToString().Equals(typeface2.Weight.ToString()))
                    {
                        if (typeface1.Style.ToString().Equals(typeface2.Style.ToString()))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false at once when the family source differs. Otherwise it resolves
        /// fontStyleIndex against the typeface's own family, with the same fall back to face 0 as
        /// CreateTypeface, and checks that face's stretch, weight and style text.
        /// </summary>
        public static bool TypeFaceEquals(Typeface typeface, string fontName, int fontStyleIndex)
        {
            if (typeface.FontFamily.Source.Equals(fontName))
            {
                FamilyTypefaceCollection ftc = typeface.FontFamily.FamilyTypefaces;
                if (fontStyleIndex >= ftc.Count)
                {
                    fontStyleIndex = 0;
                }
                FamilyTypeface ftf = ftc[fontStyleIndex];
                if (typeface.Stretch.ToString().Equals(ftf.Stretch.ToString()))
                {
                    if (typeface.Weight.ToString().Equals(ftf.Weight.ToString()))
                    {
                        if (typeface.Style.ToString().Equals(ftf.Style.ToString()))
                            return true;
                    }
                }
            }
            return false;
        }

        public static void InitData()
        {
            FamilyTypeface ftf = DefaultFontFamily.FamilyTypefaces[0];
            Typeface default_face = new Typeface(DefaultFontFamily, ftf.Style, ftf.Weight, ftf.Stretch);
            // Fails with ArgumentException when no glyph typeface can be made from the default
            // family's first face.
            if (!default_face.TryGetGlyphTypeface(out default_typeface))
            {
                throw new ArgumentException("GlyphTypeface");
            }
            final_typeface = CreateFont("MathGeneral.ttf");
            if (final_typeface == null)
            {
                throw new ArgumentException("Load GlyphTypeface Fail");
            }
        }

        internal static GlyphTypeface CreateFont(string name)
        {
            try
            {
                // Builds a pack URI into the Data folder of the FormulaTextEditor assembly, so
                // name must be a resource file there, for example Data/MathGeneral.ttf.
                Uri uri = new Uri(string.Format("pack://application:,,,/FormulaTextEditor;component/{0}{1}", "Data/", name));

                GlyphTypeface typeface = new GlyphTypeface(uri);
                return typeface;
            }
            catch (System.Exception)
            {
                throw;
            }
        }
    }
}
