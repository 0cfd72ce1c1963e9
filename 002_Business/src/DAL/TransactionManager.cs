/*
 * Each instance fixes its store name once from the database type and sends every begin, end and
 * wrapped call to SQLiteHelper for that store. BeginTransaction and EndTransaction are separate
 * calls that the caller pairs, while ExecuteTransaction leaves the pairing to SQLiteHelper.
 */
using System;

namespace DAL
{
    /// <summary>
    /// 一个存储上的一次数据库事务；事务进行中该存储上的写入都在其中
    /// </summary>
    public class TransactionManager
    {
        private readonly string storeName;

        public TransactionManager(DatabaseType databaseType)
        {
            storeName = SQLiteHelper.StoreName(databaseType);
        }

        public void BeginTransaction()
        {
            SQLiteHelper.Begin(storeName);
        }

        public void EndTransaction()
        {
            SQLiteHelper.End(storeName);
        }

        /// <summary>
        /// 在一次事务中执行，出错时撤销全部写入并抛出
        /// </summary>
        public void ExecuteTransaction(Action action)
        {
            SQLiteHelper.InTransaction(storeName, action);
        }
    }
}
