/*
 * Reads, deletes and saves formula symbol items through FormulaItemTableDAL, one DAL object per
 * call. Reads and saves catch exceptions, publish them as an error TrackedMessage and return an
 * empty list or false. DeleteByGroupFile has no handler, so its exceptions reach the caller, such
 * as FormulaGroupRepository.Delete. Dispose has nothing to release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using DAL;
using Entity.DbEntities;
using Infrastucture;
using Infrastucture.EventNames;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 公式项数据仓储
    /// </summary>
    [Obsolete("该类已废弃,改用Common.Dal.Repository下的方法", false)]
    public class FormulaItemRepository : IDisposable
    {
        /// <summary>
        /// 获取对应symbolId的列表
        /// </summary>
        /// <returns></returns>
        public List<FormulaItemTable> GetAllByGroupId(string groupId)
        {
            try
            {
                // Unlike the group repository, this returns table entities rather than converted
                // models.
                return new FormulaItemTableDAL().GetAllOrderByIndex(groupId,true).ToList();
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("获取指定公式符号分组id下公式符号列表时出错！", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                return new List<FormulaItemTable>();
            }
        }

        /// <summary>
        /// 删除指定File的列表
        /// </summary>
        /// <returns></returns>
        public bool DeleteByGroupFile(string groupId)
        {
            // Removes every item belonging to groupId; the bool comes straight from the DAL.
            return new FormulaItemTableDAL().DeleteByGroup(groupId);
        }

        /// <summary>
        /// 保存公式符号至数据库
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool SaveToDatabase(FormulaItemModel obj)
        {
            try
            {
                FormulaItemTableDAL dal = new FormulaItemTableDAL();
                FormulaItemTable model = obj.ToFormulaItemTable();
                return dal.Save(model);
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("保存单个公式符号至数据库时出错！", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                return false;
            }
        }

        /// <summary>
        /// 批量保存公式符号至数据库
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool SaveToDatabase(List<FormulaItemModel> list)
        {
            try
            {
                FormulaItemTableDAL dal = new FormulaItemTableDAL();
                // The whole list is converted before anything is saved, so a conversion error
                // means nothing is passed to Save.
                IList<FormulaItemTable> entityList = list.ToFormulaItemTableList();
                return dal.Save(entityList);
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("批量保存公式符号至数据库时出错！", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                return false;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
        }
    }
}
