/*
 * Keeps one shared formula-mode flag in an instance created on the first GetInstance call. When
 * IsExternalVersion is set, InitFormulaMode loads the flag from Business.ConfigHelper, and later
 * changes made through FormulaMode are written back there.
 */
using FormulaCommons;

namespace FormulaTextEditor.Data
{
    public class FormulaConfiger
    {
        private static FormulaConfiger m_defaultConfiger;

        public bool IsExternalVersion;

        private bool _FormulaMode = true;

        public bool FormulaMode
        {
            get
            {
                return _FormulaMode;
            }

            set
            {
                if (value != _FormulaMode)
                {
                    if (IsExternalVersion)
                    {
                        Business.ConfigHelper.UpdateFormulaMode(value);
                    }
                    _FormulaMode = value;
                }
            }
        }

        private FormulaConfiger()
        {
            // _FormulaMode already starts as true, so this assignment finds no change and never
            // reaches ConfigHelper.
            FormulaMode = true;
        }

        public void InitFormulaMode(bool isExternal)
        {
            IsExternalVersion = isExternal;
            if (IsExternalVersion)
            {
                // Sets the backing field directly, so loading the stored value does not write it
                // straight back.
                _FormulaMode = Business.ConfigHelper.GetFormulaMode();
            }
            else
            {
                _FormulaMode = true;
            }
        }

        public static FormulaConfiger GetInstance()
        {
            if (m_defaultConfiger == null)
            {
                m_defaultConfiger = new FormulaConfiger();
            }
            return m_defaultConfiger;
        }

    }
}
