/*
 * Opens one SQLite connection per store file under the current user folder, creates tables from
 * entity types on first open, and runs queries, inserts and deletes with @p-numbered parameters.
 * Transactions nest per store: Begin and End keep a depth count, only the outermost End commits,
 * and Rollback clears all levels. Every command is bound to the store's open transaction, so Save
 * and Execute calls inside InTransaction become part of it. A lock on each store object serializes
 * access from different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DAL
{
    /// <summary>
    /// 本地SQLite存储（在当前账户的数据目录中）的访问：每个存储文件一个连接，首次打开时建表，命令参与该存储上进行中的事务
    /// </summary>
    internal static class SQLiteHelper
    {
        public const string FormulaStore = "formuladata.sqlite";

        /// <summary>
        /// Holds the state of one open store file: its connection, the transaction in progress or
        /// null, and how many Begin calls are still unmatched.
        /// </summary>
        private class Store
        {
            public SqliteConnection Connection;
            public SqliteTransaction Transaction;
            public int Depth;
        }

        /// <summary>
        /// Keyed by full path, so the same store name under different user folders gets its own
        /// connection.
        /// </summary>
        private static readonly Dictionary<string, Store> stores = new Dictionary<string, Store>();

        public static string StoreName(DatabaseType databaseType)
        {
            switch (databaseType)
            {
                case DatabaseType.CloudClient:
                    return "tempData.sqlite";
                case DatabaseType.LocalRecycle:
                    return "recycleData.sqlite";
                default:
                    // Local, and any other value, maps to this file.
                    return "userdata.sqlite";
            }
        }

        private static Store Open(string storeName)
        {
            string path = Business.LocalConfigHelper.GetUserFolder() + storeName;
            lock (stores)
            {
                Store store;
                if (!stores.TryGetValue(path, out store))
                {
                    // Pooling is off, so disposing the connection releases it rather than
                    // returning it to a pool.
                    var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
                    connection.Open();
                    store = new Store { Connection = connection };
                    // The formula store holds only the two formula tables; every other store gets
                    // all four data tables.
                    var tables = storeName == FormulaStore
                        ? new[] { typeof(Entity.DbEntities.FormulaGroupTable), typeof(Entity.DbEntities.FormulaItemTable) }
                        : new[] { typeof(Entity.WorkSpaceTable), typeof(Entity.FileTable), typeof(Entity.NodeTable), typeof(Entity.RecycleTable) };
                    foreach (var table in tables)
                    {
                        // Columns come from the type's public properties: strings become TEXT and
                        // everything else INTEGER. The identifier column is the primary key, which
                        // is what INSERT OR REPLACE in Save replaces on.
                        var columns = table.GetProperties().Select(p => p.Name + (p.PropertyType == typeof(string) ? " TEXT" : " INTEGER") + (p.Name == "identifier" ? " PRIMARY KEY" : ""));
                        Command(store, "CREATE TABLE IF NOT EXISTS " + table.Name + " (" + string.Join(", ", columns) + ")").ExecuteNonQuery();
                    }
                    stores.Add(path, store);
                }
                return store;
            }
        }

        private static SqliteCommand Command(Store store, string sql, params object[] args)
        {
            var command = store.Connection.CreateCommand();
            command.CommandText = sql;
            // Microsoft.Data.Sqlite requires a command to carry the connection's open transaction,
            // so each command takes the store's current transaction, or null outside one.
            command.Transaction = store.Transaction;
            for (int i = 0; i < args.Length; i++)
            {
                // Parameters are named by position, with @p0 for the first argument; null is sent
                // as SQL NULL.
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// 执行一条SQL，参数依次为@p0、@p1…
        /// </summary>
        public static int Execute(string storeName, string sql, params object[] args)
        {
            var store = Open(storeName);
            lock (store)
            {
                using (var command = Command(store, sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 读取T表中满足clause（WHERE/ORDER BY部分）的行
        /// </summary>
        public static List<T> Query<T>(string storeName, string clause = "", params object[] args) where T : new()
        {
            var store = Open(storeName);
            var rows = new List<T>();
            lock (store)
            {
                using (var command = Command(store, "SELECT * FROM " + typeof(T).Name + " " + clause, args))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Columns are matched to properties by name. Columns with no matching
                            // property and NULL values are skipped, so those properties keep their
                            // defaults.
                            var property = typeof(T).GetProperty(reader.GetName(i));
                            if (property != null && !reader.IsDBNull(i))
                            {
                                // SQLite returns integers as Int64, so ChangeType converts them to
                                // the property's type, such as int.
                                property.SetValue(row, Convert.ChangeType(reader.GetValue(i), property.PropertyType));
                            }
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// 插入或替换（按identifier）T表的行，全部成功或全部不写；返回存储写入的行数
        /// </summary>
        public static int Save<T>(string storeName, IEnumerable<T> rows)
        {
            int count = 0;
            var properties = typeof(T).GetProperties();
            // The statement is built once, listing the columns in property order with matching
            // @p0, @p1… placeholders, so each row's values are passed in that same order.
            string sql = "INSERT OR REPLACE INTO " + typeof(T).Name + " (" + string.Join(", ", properties.Select(p => p.Name)) + ") VALUES (" + string.Join(", ", properties.Select((p, i) => "@p" + i)) + ")";
            // Wrapping the loop in a transaction makes the batch all-or-nothing; inside an outer
            // transaction it simply nests.
            InTransaction(storeName, () =>
            {
                foreach (var row in rows)
                {
                    count += Execute(storeName, sql, properties.Select(p => p.GetValue(row)).ToArray());
                }
            });
            return count;
        }

        public static void Begin(string storeName)
        {
            var store = Open(storeName);
            lock (store)
            {
                // Only the first Begin opens a transaction; later calls just count.
                if (store.Depth++ == 0)
                {
                    store.Transaction = store.Connection.BeginTransaction();
                }
            }
        }

        /// <summary>
        /// 结束一层事务，最外层结束时提交
        /// </summary>
        public static void End(string storeName)
        {
            var store = Open(storeName);
            lock (store)
            {
                // Extra End calls at depth 0 are ignored.
                if (store.Depth > 0 && --store.Depth == 0)
                {
                    store.Transaction.Commit();
                    store.Transaction = null;
                }
            }
        }

        /// <summary>
        /// 撤销该存储上进行中的事务（含所有外层）
        /// </summary>
        public static void Rollback(string storeName)
        {
            var store = Open(storeName);
            lock (store)
            {
                // Resetting the depth to zero means End calls still pending from outer levels do
                // nothing afterwards.
                store.Transaction?.Rollback();
                store.Transaction = null;
                store.Depth = 0;
            }
        }

        /// <summary>
        /// 在一次事务中执行action，期间其他线程不能写这个存储；出错时撤销并抛出
        /// </summary>
        public static void InTransaction(string storeName, Action action)
        {
            var store = Open(storeName);
            // Holding the store lock for the whole action keeps other threads' commands out of the
            // transaction. Monitor locks are reentrant, so the nested Begin, End and command locks
            // on the same thread do not block.
            lock (store)
            {
                Begin(storeName);
                try
                {
                    action();
                }
                catch
                {
                    // Because Rollback clears every level, an enclosing InTransaction that catches
                    // the rethrown exception finds no transaction left to undo.
                    Rollback(storeName);
                    throw;
                }
                // End is reached only on success; in a nested call it just lowers the depth.
                End(storeName);
            }
        }

        /// <summary>
        /// 关闭所有已打开的存储，下次使用时按当前数据目录重新打开
        /// </summary>
        public static void CloseAll()
        {
            lock (stores)
            {
                foreach (var store in stores.Values)
                {
                    // Each store's lock is taken so that no command is mid-run when its connection
                    // is disposed.
                    lock (store)
                    {
                        store.Connection.Dispose();
                    }
                }
                // Clearing the map makes the next Open create fresh connections under the current
                // user folder.
                stores.Clear();
            }
        }
    }
}
