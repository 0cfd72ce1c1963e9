/*
 * Lays out a mind-map tree from left to right: each node's children sit in one column to its
 * right, stacked from top to bottom and centred on the parent. GetTotalNeedsSizeForNode walks the
 * subtree from the leaves up and stores each node's subtree size and horizontal gap in its
 * LayoutPosiUtil. LayoutNodeAndSubnodes then walks from the root down and reads those stored
 * values to set Location, so the sizing pass must run first on the same tree. DrawConnetPath
 * recurses the same way to draw a curve from each parent to each child, and
 * GetNodeInsertIndexWithMousePosition turns a vertical drag into a new sibling index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Business.BusinessModel.Model;
using Business.Enum;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 水平布局的布局组件，镜像关系位于中心节点两侧
    /// </summary>
    public class HorizentalLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// Sets the spacing and size values for this layout. NodeXGap is the horizontal space
        /// between a node and its child column, and NodeYGap is the padding added above and below
        /// the slot of each non-root node.
        /// </summary>
        public HorizentalLayoutHelper()
        {
            RootLabelTopGap = 8;
            RootLabelLeftGap = 5;
            MainLabelTopGap = 7;
            MainLabelLeftGap = 4;

            NormalLabelTopGap = 6;
            NormalLabelLeftGap = 4;

            NormalImageTopGap = 4;
            NormalImageLeftGap = 4;
            OutBorderWidth = 4;
            AddBtnSize = 15;
            BackBtnSize = 13;

            RootFontSize = 14;
            MainFontSize = 14;
            NormalFontSize = 14;

            NodeXGap = 30;
            NodeYGap = 9;
        }


        #region 根据鼠标绘制的位置，来获取应该插入节点的位置索引
        /// <summary>
        /// Returns the node's current left, right and total indexes within its parent, and moves
        /// TotalIndex when the drag has crossed a sibling. An index that is not found stays -1, and
        /// a root node gets all -1. When sourcePosition.Y is greater than the mouse Y, the mouse
        /// has moved up and the upward search runs.
        /// </summary>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point mousePosition,Point sourcePosition)
        {
            if (node == null) return null;

            const int noFindIndex = -1;

            //最终要插入的位置
            NodeIndex index = new NodeIndex(noFindIndex, noFindIndex, noFindIndex);

            //同坐在父节点的总长度拿到
            if (node.ParentNode != null)
            {
                MindBaseNode parent = node.ParentNode;
                //获取到其左右子节点的插入索引
                if (parent.LeftChildren.Contains(node))
                {
                    index.LeftIndex = parent.LeftChildren.IndexOf(node);
                }

                if (parent.RightChildren.Contains(node))
                {
                    index.RightIndex = parent.RightChildren.IndexOf(node);
                }

                if (parent.ChildNodes.Contains(node))
                {
                    index.TotalIndex = parent.ChildNodes.IndexOf(node);
                }

                // Works on a copy of the parent's whole child list, so position is the dragged node's
                // position among all siblings whichever side they are on.
                List<MindBaseNode> children = new List<MindBaseNode>();
                children.AddRange(node.ParentNode.ChildNodes);
                int position = children.IndexOf(node);

                //如果拖拽节点的位置高于鼠标，则向上
                if (sourcePosition.Y - mousePosition.Y > 0)
                {
                    try
                    {
                        // The node is already first among its siblings, so nothing can move it
                        // higher and the unchanged indexes are returned.
                        if (position==0)
                        {
                            return index;
                        }

                        // The upward search scans the siblings above the dragged one, starting
                        // from the top, and takes the first whose top edge lies below the mouse.
                        // Example: tops 0, 40 and 80, dragged node at index 2, mouse Y 30. Index 0
                        // gives -(30-0), which is negative; index 1 gives -(30-40)=10, so
                        // TotalIndex becomes 1.
                        for (int i = 0; i < position; i++)
                        {
                            MindBaseNode curNode = children[i];
                            if (curNode != null)
                            {
                                double gap = mousePosition.Y - curNode.Location.Y;
                                if (-gap > 0)
                                {
                                    int currentIndex = children.IndexOf(curNode);
                                    if (currentIndex == position)
                                    {
                                        break;
                                    }

                                    index.TotalIndex = currentIndex;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the indexes found so far are returned.
                        Logger.LogException(GetType().Name, ex);
                    }
                }
                //否则向下
                else
                {
                    try
                    {
                        // The node is already the last sibling, so it cannot move lower.
                        if (position == children.Count - 1)
                        {
                            return index;
                        }

                        // The downward search scans back from the last sibling to the dragged one
                        // and takes the first whose bottom edge lies above the mouse. Reaching the
                        // dragged node itself leaves TotalIndex at its own position. Example: tops
                        // 0, 40 and 80, height 30, dragged node at index 0, mouse Y 75. Index 2
                        // gives 110-75=35; index 1 gives 70-75=-5, so TotalIndex becomes 1.
                        for (int i = children.Count-1; i >=position; i--)
                        {
                            MindBaseNode curNode = children[i];

                            if (curNode != null)
                            {
                                double gap = curNode.Location.Y+curNode.Height - mousePosition.Y;
                                if (gap < 0)
                                {
                                    int currentIndex = children.IndexOf(curNode);
                                    if (currentIndex == position)
                                    {
                                        break;
                                    }

                                    index.TotalIndex = currentIndex;
                                    break;
                                }
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        Logger.LogException(GetType().Name, ex);
                    }
                }
            }

            return index;
        }

        #endregion

        #region 生成布局关系

        /// <summary>
        /// 获取节点所需的高度
        /// </summary>
        /// <returns></returns>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            if (node == null)
            {
                return Size.Empty;
            }

            // Creates the per-node cache on first use. LayoutNodeAndSubnodes reads this cache
            // without creating it, so this pass must reach every node that it will place.
            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }

            #region 获取子级节点的高度

            List<MindBaseNode> childrens = node.ChildNodes;

            //子树所需的宽度和高度
            double totalWidth = 0;
            double totalHeight = 0;

            //此节点需要的宽度和高度
            Size needsSize = new Size();
            double needsWidth = node.Width;
            double needsHeight = node.Height;

            // A non-root node reserves NodeYGap above and below itself. With the constructor's
            // values, a node 30 high needs a vertical slot of 30+18=48.
            if (node.ParentNode != null)
            {
                //加上两端和当前节点的宽度
                double xGap = NodeXGap;
                double yGap = 2 * NodeYGap;
                needsWidth += xGap;
                needsHeight += yGap;
            }


            //中间间隔
            double gap = NodeXGap;

            bool isFolded = node.Folded;

            // While this node is being dragged, its model's HideSubNode flag decides whether its
            // children count, in place of Folded.
            if (node.Map.DraggingNode == node)
            {
                isFolded = node.NodeModel.HideSubNode;
            }

            if (node.ChildNodes.Count != 0)
            {
                // The root always includes its children. Other nodes include them only when
                // neither folded nor cut; otherwise the subtree collapses to the node's own size.
                if ((!isFolded && !node.NeedCut) || node.ParentNode == null)
                {
                    double maxChildWidth = 0;

                    // The recursion fills every descendant's cache before this node's totals are
                    // worked out. totalHeight adds up the children's slot heights, and
                    // maxChildWidth holds the largest child subtree width.
                    foreach (MindBaseNode subNode in childrens)
                    {
                        if (subNode != null)
                        {
                            Size subNodeSize = GetTotalNeedsSizeForNode(subNode);

                            totalHeight += subNodeSize.Height;
                            maxChildWidth = Math.Max(maxChildWidth, subNodeSize.Width);
                        }
                    }

                    if (childrens.Count > 0)
                    {
                        // The subtree width is the node plus the gap plus its widest child
                        // subtree. For example, a node 80 wide, a gap of 30 and a widest child
                        // subtree of 120 give 230.
                        totalWidth = node.Width + gap + maxChildWidth;
                    }
                    else
                    {
                        totalWidth = node.Width + maxChildWidth;
                    }
                }
                else
                {
                    totalWidth = node.Width;
                    totalHeight = node.Height;
                }
            }
            else
            {
                totalWidth = node.Width;
                totalHeight = node.Height;
            }

            #endregion

            // SubNeedsSize keeps the children's summed height, which is used to centre the child
            // column. TotalNeedsSize raises that height to at least the node's own padded height.
            // The returned height equals TotalNeedsSize, so the parent's sum uses the padded
            // value.
            node.LayoutPosiUtil.SubNeedsSize = new Size(totalWidth, totalHeight);
            node.LayoutPosiUtil.TotalNeedsSize = new Size(totalWidth, Math.Max(totalHeight, needsHeight));

            //最终需要的总宽高
            needsSize.Width = totalWidth;
            needsSize.Height = node.LayoutPosiUtil.TotalNeedsSize.Height;

            node.LayoutPosiUtil.Gap = gap;


            return needsSize;
        }


        /// <summary>
        /// 布局此节点及其所有子节点
        /// </summary>
        /// <param name="node">节点</param>
        /// <param name="origin">此节点的左上角坐标位置</param>
        /// <param name="animated"></param>
        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            if (node == null)
            {
                return;
            }

            MindMap map = node.Map;

            Point newPoint = new Point(0, 0);

            // Only a root passed the origin (0,0) is placed automatically: 50 from the left and
            // centred vertically in the map. Any other origin is used as the node's top-left
            // corner.
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                Size size = new Size(map.Width, map.Height);
                newPoint = new Point(50, (size.Height - node.Height) / 2);
            }
            else
            {
                newPoint = new Point(origin.X, origin.Y);
            }

            node.Location = newPoint;

            // Every node laid out here gets its fold button on the right, the side toward which
            // its children are placed.
            node.FoldBtnPosition = FoldBtnPosition.Right;

            List<MindBaseNode> childrens = new List<MindBaseNode>();
            childrens = node.ChildNodes;

            if (childrens.Count > 0)
            {
                // Folded or cut non-root nodes leave their children where they are; the root
                // always places them.
                if ((!node.Folded && !node.NeedCut) || node.ParentNode == null)
                {
                    Point nodeCenter = centerOfRect(new Rect(node.Location.X, node.Location.Y, node.Width, node.Height));

                    //在节点的右侧布局所有子节点
                    double childrenLayoutBeginX = 0;
                    double childrenLayoutBeginY = 0;
                    // The child column starts Gap to the right of the node. Its top sits at the
                    // node's centre minus half the children's summed slot heights, so the column
                    // is centred on the parent.
                    childrenLayoutBeginX = node.Location.X + node.Width + node.LayoutPosiUtil.Gap;
                    childrenLayoutBeginY = nodeCenter.Y - node.LayoutPosiUtil.SubNeedsSize.Height/2;

                    // A single child is centred on the parent's centre line using its own height,
                    // and its slot padding is ignored.
                    if (childrens.Count==1)
                    {
                        MindBaseNode subNode = childrens[0];
                        if (subNode != null)
                        {
                            childrenLayoutBeginY = nodeCenter.Y - subNode.Height/2;
                            LayoutNodeAndSubnodes(subNode, new Point(childrenLayoutBeginX, childrenLayoutBeginY), animated);
                        }
                    }
                    else
                    {
                        foreach (MindBaseNode subNode in childrens)
                        {
                            if (subNode != null)
                            {
                                // Each child is placed in the middle of its padded slot, and then
                                // the cursor moves down by the slot height. Example: parent centre
                                // Y 100 and two leaves 30 high with 48-high slots. The start Y is
                                // 100-48=52, the first child goes at 52+9=61 and the second at
                                // 100+9=109, giving centres 76 and 124 around 100.
                                LayoutNodeAndSubnodes(subNode,
                                    new Point(childrenLayoutBeginX,
                                        childrenLayoutBeginY + (subNode.LayoutPosiUtil.TotalNeedsSize.Height - subNode.Height)/2),
                                    animated);

                                childrenLayoutBeginY += subNode.LayoutPosiUtil.TotalNeedsSize.Height;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// 绘制连线
        /// </summary>
        /// <returns></returns>
        public override void DrawConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            // Draws the curve from the parent into this node, then recurses into the visible
            // children, so a call on the root renders every visible connection in the tree.
            try
            {
                if (node == null) return;

                if (node.ParentNode != null)
                {

                    //手动进行边界控制的,因为贝塞尔曲线弯曲会因为系数大而有时超过边界框
                    //如果直接设置父节点边界框会导致误判重叠
                    Point startPoint = node.ParentNode.GetDrawLineStartPoint();

                    // Both ends are translated by minus the offsets, so the whole drawing shifts
                    // by (-offsetX, -offsetY).
                    startPoint.X -= offsetX;
                    startPoint.Y -= offsetY;
                    Point endPoint = node.GetDrawLineEndPoint();

                    endPoint.X -= offsetX;
                    endPoint.Y -= offsetY;
                    AccuratePathPoints(ref startPoint, ref endPoint, false);

                    // The control points sit the fractions xFactorH and yFactorH of the span in
                    // from each end, mirrored. This makes the cubic curve point-symmetric about
                    // the midpoint of the segment.
                    double control1X = startPoint.X + (endPoint.X - startPoint.X) * xFactorH;
                    double control1Y = startPoint.Y + (endPoint.Y - startPoint.Y) * yFactorH;

                    double control2X = endPoint.X - (endPoint.X - startPoint.X) * xFactorH;
                    double control2Y = endPoint.Y - (endPoint.Y - startPoint.Y) * yFactorH;

                    Point control1 = new Point(control1X, control1Y);
                    Point control2 = new Point(control2X, control2Y);

                    var bezierSegment = new BezierSegment(
                        control1,
                        control2,
                        endPoint, true);
                    List<BezierSegment> segmentList = new List<BezierSegment>();
                    segmentList.Add(bezierSegment);
                    PathFigure pathFig = new PathFigure(startPoint, segmentList, false);
                    List<PathFigure> pathFigList = new List<PathFigure>();
                    pathFigList.Add(pathFig);
                    var pen = new Pen(lineColor, 1);

                    //虚线
                    if (node.NodeModel.NodeType == MMNodeType.Label)
                    {
                        // Label nodes get a dashed pen: dash 3 and gap 6, in units of the
                        // pen's width of 1, with a pattern offset of 2.
                        List<double> list = new List<double>();
                        list.Add(3);
                        list.Add(6);
                        pen.DashStyle = new DashStyle(list, 2);
                    }

                    // Freezing makes the pen unmodifiable, so WPF does not need to track changes
                    // to it while rendering.
                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }

                    drawer.DrawGeometry(null, pen, new PathGeometry(pathFigList));
                }

                // The children of folded or cut non-root nodes are not shown, so their lines are
                // skipped.
                if ((!node.Folded && !node.NeedCut) || node.ParentNode == null)
                {
                    //绘制子节点的连接线
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        MindBaseNode subNode = node.ChildNodes[i];
                        if (subNode != null)
                        {
                            DrawConnetPath(subNode, lineColor, drawer, lineType, offsetX, offsetY);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Each recursive call has its own handler, so a failure drops only that node's
                // subtree. The failure is published as an error message through the Prism event
                // aggregator instead of being thrown.
                TrackedMessage message = new TrackedMessage("绘制节点连线时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }

        }
    }
}
