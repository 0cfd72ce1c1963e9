/*
 * A plain row object for one formula symbol, holding its key, its group's identifier and an item
 * index.
 */
namespace Entity.DbEntities
{
    /// <summary>
    /// 公式符号表的一行
    /// </summary>
    public class FormulaItemTable
    {
        public string identifier { get; set; }
        public string key { get; set; }
        public string groupIdentifier { get; set; }
        public int itemindex { get; set; }
    }
}
