/*
 * Holds the sizes and gap that a layout pass works out for one node. The sizing method of each
 * layout writes TotalNeedsSize, SubNeedsSize and Gap, and the placing method reads them back to
 * position the node's children. The meaning of SubNeedsSize depends on the layout: in the
 * horizontal layout it is the subtree width and summed child height; in the vertical layout it is
 * the children's row width and tallest height.
 */
using System.Windows;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 节点总和的总需要大小及布局相关宽高
    /// </summary>
    public class LayoutPostionUtil
    {
        /// <summary>
        /// 子节点的总大小或总需要宽高
        /// 用于父节点布局的计算
        /// </summary>
        public Size TotalNeedsSize { get; set; }

        /// <summary>
        /// 左侧子节点总大小
        /// </summary>
        public Size LeftNeedsSize { get; set; }

        /// <summary>
        /// 右侧子节点总大小
        /// </summary>
        public Size RightNeedsSize { get; set; }

        /// <summary>
        /// 仅仅所有子节点的总和宽高（不包括当前节点的）
        /// </summary>
        public Size SubNeedsSize { get; set; }

        /// <summary>
        /// 第一个节点连接线的高度（左右）
        /// </summary>
        public double FirstLineAboveHeight { get; set; }
        /// <summary>
        /// 第一个节点连接线的高度（左侧）
        /// </summary>
        public double FirstLeftLineAboveHeight { get; set; }

        /// <summary>
        /// 最后一个节点连接线的高度（左右）
        /// </summary>
        public double LastLineBehindHeight { get; set; }

        /// <summary>
        /// 最后一个节点连接线的高度（左侧）
        /// </summary>
        public double LastLeftLineBehindHeight { get; set; }

        /// <summary>
        /// 水平布局中：
        /// 子节点共享的区域的宽度（子节点之间的间隙）
        /// 垂直布局中：
        /// 子节点共享的区域的高度（子节点之间的间隙）
        /// </summary>
        public double Gap { get; set; }

        public double needHeight { get; set; }
    }
}
