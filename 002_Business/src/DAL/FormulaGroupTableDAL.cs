/*
 * Reads, saves and deletes formula symbol groups in the formula store through SQLiteHelper.
 */
using System.Collections.Generic;
using System.Linq;
using Entity.DbEntities;

namespace DAL
{
    /// <summary>
    /// 公式符号分组表（formuladata.sqlite）
    /// </summary>
    public class FormulaGroupTableDAL
    {
        public IEnumerable<FormulaGroupTable> GetAllOrderByIndex(bool isAsc)
        {
            // Only the literal ASC or DESC is added to the SQL text, and groupindex decides the
            // order.
            return SQLiteHelper.Query<FormulaGroupTable>(SQLiteHelper.FormulaStore, "ORDER BY groupindex " + (isAsc ? "ASC" : "DESC"));
        }

        public FormulaGroupTable GetModel(string identifier)
        {
            return SQLiteHelper.Query<FormulaGroupTable>(SQLiteHelper.FormulaStore, "WHERE identifier = @p0", identifier).FirstOrDefault();
        }

        public bool Save(FormulaGroupTable model)
        {
            return Save(new List<FormulaGroupTable> { model });
        }

        public bool Save(IList<FormulaGroupTable> list)
        {
            // Returns true only when the written count equals the list size; an empty list gives
            // true.
            return SQLiteHelper.Save(SQLiteHelper.FormulaStore, list) == list.Count;
        }

        public bool Delete(string identifier)
        {
            // Returns true when at least one row was removed, and false for an unknown identifier.
            return SQLiteHelper.Execute(SQLiteHelper.FormulaStore, "DELETE FROM FormulaGroupTable WHERE identifier = @p0", identifier) > 0;
        }
    }
}
