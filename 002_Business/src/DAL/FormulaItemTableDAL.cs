/*
 * Reads, saves and deletes the formula symbols of one group in the formula store.
 */
using System.Collections.Generic;
using Entity.DbEntities;

namespace DAL
{
    /// <summary>
    /// 公式符号表（formuladata.sqlite）
    /// </summary>
    public class FormulaItemTableDAL
    {
        public IEnumerable<FormulaItemTable> GetAllOrderByIndex(string groupIdentifier, bool isAsc)
        {
            // groupIdentifier is passed as @p0; only the sort direction is concatenated into the
            // SQL.
            return SQLiteHelper.Query<FormulaItemTable>(SQLiteHelper.FormulaStore, "WHERE groupIdentifier = @p0 ORDER BY itemindex " + (isAsc ? "ASC" : "DESC"), groupIdentifier);
        }

        public bool DeleteByGroup(string groupIdentifier)
        {
            // Returns false when the group had no items, even though nothing failed.
            return SQLiteHelper.Execute(SQLiteHelper.FormulaStore, "DELETE FROM FormulaItemTable WHERE groupIdentifier = @p0", groupIdentifier) > 0;
        }

        public bool Save(FormulaItemTable model)
        {
            return Save(new List<FormulaItemTable> { model });
        }

        public bool Save(IList<FormulaItemTable> list)
        {
            // SQLiteHelper.Save writes the list in one transaction, so a failing row leaves none
            // written and the exception propagates.
            return SQLiteHelper.Save(SQLiteHelper.FormulaStore, list) == list.Count;
        }
    }
}
