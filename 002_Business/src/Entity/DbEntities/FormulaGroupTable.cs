/*
 * A plain row object for a formula symbol group, with no logic: identifier, name, group index and
 * type.
 */
namespace Entity.DbEntities
{
    /// <summary>
    /// 公式符号分组表的一行
    /// </summary>
    public class FormulaGroupTable
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public int groupindex { get; set; }
        public int type { get; set; }
    }
}
