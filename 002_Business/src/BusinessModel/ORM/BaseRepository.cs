/*
 * Abstract base for repositories of one model type T. Subclasses implement saving, loading, lookup
 * by ID and recursive deletion, and the base keeps only which database the repository targets.
 */
using System.Collections.Generic;
using DAL;

namespace Business.BusinessModel.ORM
{
    public abstract class BaseRepository<T> where T : class, new()
    {
        protected DatabaseType _databaseType;
        public delegate void CallBack(bool finished);
        public abstract void RollBack();

        public abstract void SaveToDatabase(T obj, CallBack callBack = null);

        public abstract void SaveToDatabase(List<T> list, CallBack callBack = null);

        public abstract void SaveToDatabase(List<T> list, string uploadTime, CallBack callBack = null);

        public abstract List<T> GetAll();
        public abstract void DeleteByRecursion(T obj);
        public abstract T GetModel(string identifier);

        public abstract List<T> GetListByIdList(List<string> idlist);

        /// <summary>
        /// The target database defaults to Local when a subclass passes none.
        /// </summary>
        protected BaseRepository(DatabaseType database = DAL.DatabaseType.Local)
        {
            _databaseType = database;
        }

        ~BaseRepository()
        {
            
        }
    }
}
