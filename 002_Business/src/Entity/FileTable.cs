/*
 * A plain data row for a map or folder record, with no behaviour of its own; each field is an
 * auto-property that readers and writers fill directly. Links to other rows are string identifiers
 * (parent, workspace, root node, source and conflicting file). Upload and modify times are
 * strings, and layout, line, skin and font choices are integers.
 */
namespace Entity
{
    /// <summary>
    /// 导图与文件夹表的一行，子文件id以逗号连接
    /// </summary>
    public class FileTable
    {
        public string identifier { get; set; }
        public string sourceIdentifier { get; set; }
        public string name { get; set; }
        public string parentIdentifier { get; set; }
        public string childsIdentifiers { get; set; }
        public string workSpaceIdentifier { get; set; }
        public string rootNodeIdentifier { get; set; }
        public string fontName { get; set; }
        public string backColor { get; set; }
        public string uploadTime { get; set; }
        public string modifyTime { get; set; }
        public string conflictFileId { get; set; }
        public int layoutType { get; set; }
        public int lineType { get; set; }
        public int fileType { get; set; }
        public int skinIndex { get; set; }
        public int type { get; set; }
        public int fontSize { get; set; }
        public int fontStyle { get; set; }
        public int modifyPriority { get; set; }
        public bool expanded { get; set; }
    }
}
