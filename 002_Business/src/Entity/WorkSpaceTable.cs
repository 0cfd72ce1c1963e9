/*
 * A plain data row for a workspace: its root file and last opened file identifiers, plus upload,
 * create and modify times as strings.
 */
namespace Entity
{
    /// <summary>
    /// 工作空间表的一行
    /// </summary>
    public class WorkSpaceTable
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public string rootFileIdentifier { get; set; }
        public string lastOpenFileID { get; set; }
        public string uploadTime { get; set; }
        public string createTime { get; set; }
        public string modifyTime { get; set; }
    }
}
