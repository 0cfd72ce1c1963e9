/*
 * Holds a formula group: id, name, sort index, group type and its item list. Each is a property
 * over a private field, with no checks or change events. EntityBusinessExtension maps it to and
 * from FormulaGroupTable, where FormulaItemModels has no column and is set to an empty list on
 * reading.
 */
using System.Collections.Generic;
using Business.Enum;

namespace Business.BusinessModel.Model
{
    /// <summary>
    /// 公式分组. 
    /// 每个分组可以放1个Latex公式，因为Latex公式支持换行 
    /// </summary>
    public class FormulaGroupModel
    {
        private string identifier;
        private string name;
        private int groupIndex;
        private FormulaGroupType type;
        /// <summary>
        /// Null in a new instance until set; ToFormulaGroup sets it to an empty list.
        /// </summary>
        private List<FormulaItemModel> formulaItemModels;

        /// <summary>
        /// 分组唯一标识. 
        /// </summary>
        public string Identifier
        {
            get
            {
                return identifier;
            }
            set
            {
                identifier = value;
            }
        }

        /// <summary>
        /// 分组名称
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// 分组排序
        /// </summary>
        public int GroupIndex
        {
            get
            {
                return groupIndex;
            }
            set
            {
                groupIndex = value;
            }
        }

        /// <summary>
        /// 分组类型
        /// </summary>
        public FormulaGroupType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// 公式分组
        /// </summary>
        public List<FormulaItemModel> FormulaItemModels
        {
            get
            {
                return formulaItemModels;
            }
            set
            {
                formulaItemModels = value;
            }
        }
    }
}
