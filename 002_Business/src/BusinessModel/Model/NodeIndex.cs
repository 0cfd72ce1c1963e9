/*
 * Records a node's position in the mind map as a left-side count, a right-side count and an
 * overall count, and compares two positions either loosely or strictly.
 */
using Infrastucture;
namespace Business.BusinessModel.Model
{
    /// <summary>
    /// 节点在思维导图中的位置index
    /// </summary>
    public class NodeIndex
    {
        /// <summary>
        /// The third argument, subIndex, is stored as TotalIndex.
        /// </summary>
        public NodeIndex(int leftIndex, int rightIndex, int subIndex)
        {
            this.LeftIndex = leftIndex;
            this.RightIndex = rightIndex;
            this.TotalIndex = subIndex;
        }
        /// <summary>
        /// 左边第几个
        /// </summary>
        public int LeftIndex { get; set; }
        /// <summary>
        /// 右边第几个
        /// </summary>
        public int RightIndex { get; set; }
        /// <summary>
        /// 第几个
        /// </summary>
        public int TotalIndex { get; set; }

        /// <summary>
        /// Uses the non-root rule, so only TotalIndex is compared.
        /// </summary>
        public bool EqualsTo(NodeIndex nodeIndex)
        {
            return EqualsTo(nodeIndex, false);
        }
        /// <summary>
        /// With isRoot all three indices must match; otherwise only TotalIndex does. For example,
        /// (1,0,3) against (0,2,3) gives true when isRoot is false and false when it is true. A
        /// null argument throws.
        /// </summary>
        public bool EqualsTo(NodeIndex nodeIndex, bool isRoot)
        {
            if (isRoot)
            {
                return nodeIndex.TotalIndex == this.TotalIndex &&
                   nodeIndex.LeftIndex == this.LeftIndex &&
                   nodeIndex.RightIndex == this.RightIndex;
            }
            else
            {
                return nodeIndex.TotalIndex == this.TotalIndex;
            }
        }


    }

}
