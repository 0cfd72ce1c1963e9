/*
 * Reads, saves and deletes formula symbol groups through FormulaGroupTableDAL, converting between
 * table rows and FormulaGroupModel with extension methods. Each call creates its own DAL object,
 * so no state is kept between calls and Dispose has nothing to release. Failures are not thrown to
 * the caller. They are published as an error TrackedMessage on SendMessageEvent, and the method
 * returns a fallback value: an empty list, null or false. GetListByIdList builds on GetAll, and
 * Delete also removes the group's items through FormulaItemRepository.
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
    /// 公式分组（不是文件夹）数据仓储
    /// </summary>
    [Obsolete("该类已废弃,改用Common.Dal.Repository下的方法", false)]
    public class FormulaGroupRepository : IDisposable
    {
        /// <summary>
        /// 获取所有
        /// </summary>
        /// <returns></returns>
        public List<FormulaGroupModel> GetAll()
        {
            try
            {
                // Loading and conversion both happen inside the try block, so a failure at either
                // step is reported and yields an empty list.
                return new FormulaGroupTableDAL().GetAllOrderByIndex(true).ToList().ToFormulaGroupList();
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("获取所有公式符号分组时出错！", MessageType.Error, ex);
                 // Errors reach the user through the shared event aggregator instead of an
                 // exception, so callers receive the same empty list whether the table is empty or
                 // the read failed.
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                return new List<FormulaGroupModel>();
            }
        }

        /// <summary>
        /// 获取对应id的GroupModel
        /// </summary>
        /// <returns></returns>
        public FormulaGroupModel GetModel(string identifier)
        {
            try
            {
                return new FormulaGroupTableDAL().GetModel(identifier).ToFormulaGroup();
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("获取指定id公式符号分组时出错！", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                // Callers must check for null, which is returned when the lookup or the conversion
                // throws.
                return null;
            }
        }

        /// <summary>
        /// 根据集id和获取对应顺序的formulaGroupModel列表
        /// </summary>
        /// <param name="idlist"></param>
        /// <returns></returns>
        public List<FormulaGroupModel> GetListByIdList(List<string> idlist)
        {
            // Reuses GetAll, so a read failure has already been reported there and leaves this
            // method with an empty source list.
            List<FormulaGroupModel> tempFormulaGroupModels = this.GetAll();
            List<FormulaGroupModel> formulaGroupModels = new List<FormulaGroupModel>();
            // Results follow idlist order, not stored order; unknown ids are skipped and repeated
            // ids repeat the group. For example, with stored groups A, B and C and idlist [C, X,
            // A, C], the result is [C, A, C]. idlist must not be null, because it is used outside
            // any try block.
            if (idlist.Any())
            {
                idlist.ForEach(id =>
                {
                    FormulaGroupModel tempFormulaGroupModel = tempFormulaGroupModels.FirstOrDefault(p => p.Identifier == id);
                    if (tempFormulaGroupModel != null)
                    {
                        formulaGroupModels.Add(tempFormulaGroupModel);
                    }
                });
            }
            return formulaGroupModels;
        }

        /// <summary>
        /// 保存公式符号分组至数据库
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool SaveToDatabase(FormulaGroupModel obj)
        {
            try
            {
                FormulaGroupTableDAL dal = new FormulaGroupTableDAL();
                FormulaGroupTable model = obj.ToFormulaGroupTable();
                return dal.Save(model);
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("保存单个公式符号分组至数据库时出错", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                return false;
            }
        }

        /// <summary>
        /// 批量公式符号分组至数据库
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool SaveToDatabase(List<FormulaGroupModel> list)
        {
            try
            {
                FormulaGroupTableDAL dal = new FormulaGroupTableDAL();
                IList<FormulaGroupTable> entityList = list.ToFormulaGroupTableList();
                return dal.Save(entityList);
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("批量保存公式符号分组至数据库时出错！", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                return false;
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        public void Delete(FormulaGroupModel formulaGroupModel)
        {
            try
            {
                // The group row is deleted before its items, so if that delete throws, the items
                // are left alone. DeleteByGroupFile does not catch its own errors, so any
                // exception from it is reported by the catch below.
                new FormulaGroupTableDAL().Delete(formulaGroupModel.Identifier);
                FormulaItemRepository formulaItemRepository = new FormulaItemRepository();
                formulaItemRepository.DeleteByGroupFile(formulaGroupModel.Identifier);
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("删除公式分组时出错！", MessageType.Error, ex);
                 EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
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
