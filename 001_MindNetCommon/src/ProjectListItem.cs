/*
 * Holds one cloud project entry, pairing its display name with its identifier; the constructor
 * sets both and they stay writable.
 */
namespace MindNetCommon
{
    /// <summary>
    /// 云端项目列表中的一项（项目名与项目ID）
    /// </summary>
    public class ProjectListItem
    {
        public ProjectListItem(string name, string identifier)
        {
            this.name = name;
            this.identifier = identifier;
        }

        public string name { get; set; }

        public string identifier { get; set; }
    }
}
