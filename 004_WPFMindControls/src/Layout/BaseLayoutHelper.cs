/*
 * Measures and places mind-map nodes against an A4 page, holding the default spacing and font
 * sizes and the abstract operations each concrete layout must supply: measuring, placing, drawing
 * connectors and finding a drop index. GetFitNodeForSize measures a subtree from its leaves upward
 * for an arrangement where children stand side by side below their parent. It writes each node's
 * total size, children-only size and vertical gap into that node's LayoutPosiUtil, creating that
 * object on first use. Each size is compared with an A4 page through getPageRatio, and once a
 * subtree grows too large the walk stops and reports the node at which the map should be split.
 * Anything reading LayoutPosiUtil depends on a measure pass having run first.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Business.Enum;
using WPFMindControls.Node;
using WPFMindControls.Map;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Business.BusinessModel.Model;
using Microsoft.Practices.Prism.Events;
using Infrastucture;
using Infrastucture.EventNames;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 核心：节点布局辅助类-基类
    /// </summary>
    public abstract class BaseLayoutHelper
    {

        #region 核心参数
        

        /// <summary>
        /// A4页面宽度
        /// </summary>
        private const double A4_Width = 827.0d;

        /// <summary>
        /// A4页面高度
        /// </summary>
        private const double A4_Height = 1169.0d;

        /// <summary>
        /// 当前页面的宽高比与A4试用  小于这个值时 不拆分
        /// </summary>
        public static double CutRatio_Min = 0.9;

        /// <summary>
        /// 当前页面的宽高比与A4试用  大于这个值时 当某个节点分支过多时 想法
        /// </summary>
        public static double CutRatio_Max = 1.5;

        /// <summary>
        /// 当前页面的宽高比与A4试用  大于这个值时说明页面太长 拆分不尽 需要自动思想分支
        /// </summary>
        private const double CutRatio_Optimal = 1.3;

        /// <summary>
        /// 连线控制点水平系数
        /// </summary>
        protected float xFactorH = 0.6f;

        /// <summary>
        /// 连线控制点垂直系数
        /// </summary>
        protected float yFactorH = -0.02f;

        //当节点延展角度大于些值时，整体布局需作根据情况进行调整以优化页面效果（节点之间的间隙增大）
        protected double MaxDegress = 10;//单位：角度（度），默认角度指以水平为基准

        #endregion


        /// <summary>
        /// Sets the defaults for gaps, button sizes and fonts; a derived constructor runs after
        /// this one and can overwrite any of them, as ClassicalLayoutHelper does.
        /// </summary>
        public BaseLayoutHelper()
        {
            RootLabelTopGap = 10;
            RootLabelLeftGap = 10;
            MainLabelTopGap = 8;
            MainLabelLeftGap = 8;
            NormalLabelTopGap = 6;
            NormalLabelLeftGap = 6;
            NormalImageTopGap = 4;
            NormalImageLeftGap = 4;
            OutBorderWidth = 4;
            AddBtnSize = 15;
            BackBtnSize = 13;
            RootFontSize = 14;
            MainFontSize = 14;
            NormalFontSize = 14;
            NodeXGap = 5;
            NodeYGap = 30;
        }

        #region 外部访问

        /// <summary>
        /// When set, the classical layout turns the fold button of every non-root node to the right
        /// and lays out the children of every non-root node to the right of it, whichever side of
        /// the root the branch is on.
        /// </summary>
        public bool IsPrintMode { get; set; }
        /// <summary>
        /// 根节点距离上间隙
        /// </summary>
        public double RootLabelTopGap { get; set; }

        /// <summary>
        /// 根节点距离左间隙
        /// </summary>
        public double RootLabelLeftGap { get; set; }


        /// <summary>
        /// 主节点距离上间隙
        /// </summary>
        public double MainLabelTopGap { get; set; }


        /// <summary>
        /// 主节点距离左间隙
        /// </summary>
        public double MainLabelLeftGap { get; set; }


        /// <summary>
        /// 普通节点距离上间隙
        /// </summary>
        public double NormalLabelTopGap { get; set; }

        /// <summary>
        /// 普通节点距离左侧间隙
        /// </summary>
        public double NormalLabelLeftGap { get; set; }

        /// <summary>
        /// 普通节点距离图片距离上间隙
        /// </summary>
        public double NormalImageTopGap { get; set; }

        /// <summary>
        /// 普通节点图片距离左间隙
        /// </summary>
        public double NormalImageLeftGap { get; set; }

        /// <summary>
        /// 图片边框宽度(上下左右)
        /// </summary>
        public double OutBorderWidth { get; set; }




        /// <summary>
        /// 添加子节点大小
        /// </summary>
        public double AddBtnSize { get; set; }


        /// <summary>
        /// 返回子节点大小
        /// </summary>
        public double BackBtnSize { get; set; }



        /// <summary>
        /// 根节点文本大小
        /// </summary>
        public double RootFontSize { get; set; }


        /// <summary>
        /// 主节点文本大小
        /// </summary>
        public double MainFontSize { get; set; }


        /// <summary>
        /// 普通节点文本大小
        /// </summary>
        public double NormalFontSize { get; set; }




        /// <summary>
        /// 节点间隙 水平
        /// </summary>
        public double NodeXGap { get; set; }

        /// <summary>
        /// 节点间隙 垂直
        /// </summary>
        public double NodeYGap { get; set; }

        #endregion

        #region 核心接口

        /// <summary>
        /// 绘制节点及其子节点的连线
        /// </summary>
        public abstract void DrawConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0);

        /// <summary>
        /// 获取节点及其子节点需要占据的总大小
        /// </summary>
        public abstract Size GetTotalNeedsSizeForNode(MindBaseNode node);

        /// <summary>
        /// 布局节点及其子节点
        /// </summary>
        public abstract void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated);

        /// <summary>
        /// 根据鼠标位置获取节点的插入位置
        /// </summary>
        public abstract NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition);

        /// <summary>
        /// Midpoint of the rectangle; for example Rect(10, 20, 100, 40) gives (60, 40).
        /// </summary>
        public virtual Point centerOfRect(Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        /// <summary>
        /// 根据想对路径 调整坐标点的精度问题
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <param name="isVertical">方向为纵向时 需要调整所有点的左边 横向的坐标一致</param>
        public void AccuratePathPoints(ref Point startPoint, ref Point endPoint, bool isVertical)
        {
            // Only endPoint is moved: when the points differ by at most one unit across the line's
            // direction, the end takes the start's X (vertical) or Y (horizontal), so the segment
            // comes out exactly straight. Horizontal example: start (100,50) and end (200,50.8)
            // differ by 0.8, so end becomes (200,50); a difference of 1.2 leaves both points as
            // they are.
            if (isVertical)
            {
                double xDistance = Math.Abs(startPoint.X - endPoint.X);
                if (xDistance <= 1)
                {
                    endPoint = new Point(startPoint.X, endPoint.Y);
                }
            }
            else
            {
                double yDistance = Math.Abs(startPoint.Y - endPoint.Y);
                if (yDistance <= 1)
                {
                    endPoint = new Point(endPoint.X, startPoint.Y);
                }
            }
        }

        /// <summary>
        /// Returns only the node's own Size, not its subtree. A null node yields Size.Empty, whose
        /// width and height are negative infinity, so it does not behave like a zero size when
        /// added into totals.
        /// </summary>
        protected Size CaculateNodeSize(MindBaseNode node)
        {
            if (node == null)
            {
                return System.Windows.Size.Empty;
            }

            return node.Size;
        }
        #endregion



        //递归子树所有节点，获得子树的大小
        public virtual Size GetFitNodeForSize(MindBaseNode node, out MindBaseNode mostBigNode)
        {
            // mostBigNode is cleared first and also serves as the stop signal: once a recursive
            // call sets it, every caller up the chain returns a zero size at once and passes the
            // same node outward, without writing its own LayoutPosiUtil and without measuring its
            // remaining children.
            mostBigNode = null;
            if (node != null)
            {
                double parentWidth = node.Size.Width;
                double parentHeight = node.Size.Height;

                if (node.LayoutPosiUtil == null)
                {
                    node.LayoutPosiUtil = new LayoutPostionUtil();
                }
                LayoutPostionUtil posiUtil = node.LayoutPosiUtil;

                double wtotal = 0;
                double htotal = 0;
                //仅包含子节点的实际大小
                double realWidthTotal = 0;
                double realHeightTotal = 0;
                Size currSize = new Size(0, 0);

                // Except at the root, the node's own width includes two NodeXGap of margin; the
                // total width computed below never falls under this value.
                double firstNodeWidth = parentWidth;
                double xGap = 2 * NodeXGap;
                double yGap = NodeYGap;
                double gap = yGap;

                if (node.ParentNode != null)
                {
                    firstNodeWidth = parentWidth + xGap;
                }

                // While this node is the one being dragged, its model's HideSubNode decides
                // whether its children count; otherwise its Folded state decides. The root's
                // children are counted even when hidden, but NeedCut always drops them, so a cut
                // node measures as just itself.
                bool hideSubNode = false;
                if (node.Map.DraggingNode == node)
                {
                    hideSubNode = node.NodeModel.HideSubNode;
                }
                else
                {
                    hideSubNode = node.Folded;
                }

                if (node.ChildNodes.Count != 0 && (!hideSubNode || node.ParentNode == null) && !node.NeedCut)
                {
                    // Null children are skipped; each child subtree is measured first, which also
                    // fills that child's LayoutPosiUtil for the area comparison further down.
                    double childMaxHeight = 0;
                    foreach (MindBaseNode child in node.ChildNodes)
                    {
                        if (child == null)
                        {
                            continue;
                        }
                        //如果遇到了大节点则直接返回
                        Size childSize = GetFitNodeForSize(child, out mostBigNode);
                        if (mostBigNode != null)
                        {
                            return new Size(0, 0);
                        }
                        wtotal += childSize.Width;
                        childMaxHeight = Math.Max(childMaxHeight, childSize.Height);

                    }

                    // With several children, the vertical gap is stretched once the connector
                    // slope gets too shallow. Example: wtotal 1000, first node 100, gap 30 gives
                    // (500-50)/30 = 15 > 10, so the gap becomes 1000/2.5/10 = 40; it never shrinks.
                    if (node.ChildNodes.Count != 1 && node.NodeModel.MapModel.LineType != MMLineType.Poly)
                    {
                        //判断是否需要延长垂直间距
                        if (needBiggerHeight(new Point(firstNodeWidth / 2, 0), new Point(wtotal / 2, gap)))
                        {
                            gap = Math.Max(gap, wtotal / 2.5 / MaxDegress);
                        }
                    }

                    // Height stacks the parent, the gap (possibly stretched) and the tallest child
                    // subtree; realWidthTotal and realHeightTotal record the children alone.
                    htotal = parentHeight + gap + childMaxHeight;
                    realHeightTotal = childMaxHeight;
                    realWidthTotal = wtotal;
                }
                else
                {
                    // A leaf, folded or cut node measures as its own size; its children-only size
                    // stays (0,0) and its stored gap stays NodeYGap.
                    wtotal = parentWidth;
                    htotal = parentHeight;
                }

                wtotal = Math.Max(wtotal, firstNodeWidth);

                currSize.Width = wtotal;
                currSize.Height = htotal;
                // These values are written before the page check, so they are stored even when
                // this call then reports a node to cut.
                posiUtil.TotalNeedsSize = currSize;
                posiUtil.SubNeedsSize = new Size(realWidthTotal, realHeightTotal);
                posiUtil.Gap = gap;

                // From a page ratio of 1.3 the subtree is reported as too big. Above 1.5 the
                // largest child by area is reported instead, provided its own ratio exceeds 0.9.
                // Example: a total of 1654x500 gives max(2.0, 0.43) = 2.0; a biggest child of
                // 900x400 has a ratio near 1.09, so that child is returned, while one of 500x300
                // (near 0.6) leaves the node itself reported.
                double ratio = getPageRatio(currSize);
                if (ratio >= BaseLayoutHelper.CutRatio_Optimal)
                {
                    //当计算出的子树整体有需要长宽比例过长的时候 计算第一级的孩子中谁最大 都没有超过过长的宽高比则随机选一个最大的 不能最大的停下计算整体
                    if (ratio > CutRatio_Max && node.ChildNodes.Count > 0)
                    {
                        // The scan starts from the first child, and CompareBiggerArea keeps the
                        // second argument when areas are equal, so among ties the later child
                        // wins.
                        MindBaseNode biggestChild = node.ChildNodes[0];
                        foreach (MindBaseNode childNode in node.ChildNodes)
                        {
                            biggestChild = CompareBiggerArea(biggestChild, childNode);
                        }
                        // biggestChild's LayoutPosiUtil was filled when its subtree was measured above.
                        if (getPageRatio(biggestChild.LayoutPosiUtil.TotalNeedsSize) > CutRatio_Min)
                        {
                            mostBigNode = biggestChild;
                            return currSize;
                        }
                    }
                    mostBigNode = node;
                    return currSize;
                }
                return currSize;
            }

            return new Size(0, 0);
        }
        private MindBaseNode CompareBiggerArea(MindBaseNode node1, MindBaseNode node2)
        {
            // Areas come from the cached TotalNeedsSize, so both nodes must already have been
            // measured.
            double area1 = node1.LayoutPosiUtil.TotalNeedsSize.Width * node1.LayoutPosiUtil.TotalNeedsSize.Height;
            double area2 = node2.LayoutPosiUtil.TotalNeedsSize.Width * node2.LayoutPosiUtil.TotalNeedsSize.Height;
            if (area1 > area2)
            {
                return node1;
            }
            return node2;
        }

        protected bool needBiggerHeight(Point first, Point second)
        {
            // Compares the horizontal run with the vertical rise between the two points; here
            // MaxDegress acts as a run-to-rise limit, not as an angle. For (50,0) and (300,30) the
            // ratio is 250/30, about 8.3, so the answer is false.
            double w = second.X - first.X;
            double h = second.Y - first.Y;
            if (w / h > MaxDegress)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each axis is scaled on its own: 827x2338 gives max(1.0, 2.0) = 2.0, two A4 heights.
        /// </summary>
        protected double getPageRatio(Size size)
        {
            //计算页面比例应该用页面的长宽分别比上A4的长宽 而不是A4的长宽比值 当节点总体超高时 触发分割换行等逻辑
            return Math.Max(size.Width / A4_Width, size.Height / A4_Height);
        }
    }
}
