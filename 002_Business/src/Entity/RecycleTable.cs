/*
 * A plain data row for a recycle record: identifier, name and integer type.
 */
namespace Entity
{
    /// <summary>
    /// 回收记录表的一行
    /// </summary>
    public class RecycleTable
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public int type { get; set; }
    }
}
