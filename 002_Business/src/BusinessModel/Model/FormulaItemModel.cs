namespace Business.BusinessModel.Model
{
    /// <summary>
    /// 公式子项. 每个公式子项可能是Latex公式，可能是图片公式 
    /// </summary>
    public class FormulaItemModel
    {
        private string identifier;
        private string groupIdentifier;
        private string latex;
        private string key;
        private string sourceName;
        private int itemIndex;

        /// <summary>
        /// 当前公式是否正在编辑状态
        /// </summary>
        public bool Editing { get; set; }

        /// <summary>
        /// 公式子项唯一标识
        /// </summary>
        public string Identifier { get => identifier; set => identifier = value; }

        /// <summary>
        /// 分组标识
        /// </summary>
        public string GroupIdentifier { get => groupIdentifier; set => groupIdentifier = value; }

        /// <summary>
        /// 公式Latex
        /// </summary>
        public string Latex { get => latex; set => latex = value; }

        /// <summary>
        /// 公式资源名称
        /// </summary>
        public string SourceName
        {
            get => sourceName;
            set
            {
                sourceName = value;
                UpdateLatexResourceKey();
            }
        }

        /// <summary>
        /// 公式资源Key
        /// </summary>
        public string Key { get => key; set => key = value; }

        /// <summary>
        /// 公式子项排序标志
        /// </summary>
        public int ItemIndex { get => itemIndex; set => itemIndex = value; }

        public string LatexResourceKey { get; private set; }

        /// <summary>
        /// Picks a prefix from the first word that SourceName contains ("greek" gives the prefix
        /// "keyword"). The text after that word must parse as an integer. It is padded to two
        /// digits: "template3" gives "latex_template_03DrawingImage" and "greek4" gives
        /// "latex_keyword_04DrawingImage". If it does not parse, the key is left as it was.
        /// </summary>
        private void UpdateLatexResourceKey()
        {
            string trimName = sourceName ?? string.Empty;
            string keyPrefix = string.Empty;
            if (trimName.Contains("template")) keyPrefix = "template";
            else if (trimName.Contains("symbol")) keyPrefix = "symbol";
            else if (trimName.Contains("greek")) { keyPrefix = "keyword"; trimName = trimName.Replace("greek", keyPrefix); }
            else if (trimName.Contains("function")) keyPrefix = "function";
            if (!string.IsNullOrEmpty(keyPrefix))
            {
                if (int.TryParse(trimName.Substring(keyPrefix.Length), out var indexValue))
                {
                    LatexResourceKey = $"latex_{keyPrefix}_{indexValue:00}DrawingImage";
                }
            }
        }

        /// <summary>
        /// Items are editable unless this is cleared.
        /// </summary>
        public bool CanEdit { get; set; } = true;
    }
}
