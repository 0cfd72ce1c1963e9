/*
 * Lays out a mind map horizontally: the root sits in the centre, its RightChildren and
 * LeftChildren form columns on either side, and each deeper node stacks its children in a column
 * beside it, on the side its branch already occupies. GetTotalNeedsSizeForNode is the measuring
 * pass and has to run before LayoutNodeAndSubnodes, because placement reads the sizes and
 * needHeight it stores in each node's LayoutPosiUtil. DrawConnetPath walks the same expanded tree
 * and draws a Bezier curve from each node to its parent. GetNodeInsertIndexWithMousePosition turns
 * a drag gesture into a new sibling index. Errors in drawing and in index lookup are published as
 * TrackedMessage events instead of being thrown.
 */
using System;
using System.Collections.Generic;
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
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// classic layout:indentation/offsets
    /// 经典渲染器
    /// </summary>
    public class ClassicalLayoutHelper : BaseLayoutHelper
    {
        #region 外部访问
        /// <summary>
        /// 根节点和主节点之间的间隙
        /// </summary>
        private int NodeBigGap { set; get; }

        #endregion
        /// <summary>
        /// Runs after the base constructor and replaces its defaults for this layout: tighter label
        /// gaps, NodeXGap of 30 between a node and its column of children, NodeYGap of 9 as padding
        /// above and below each non-root node, and NodeBigGap of 50 between the root and its main
        /// nodes.
        /// </summary>
        public ClassicalLayoutHelper()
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
            NodeBigGap = 50;
            NodeXGap = 30;
            NodeYGap = 9;
        }

        readonly int yOffset = 20;

        #region 核心逻辑

        /// <summary>
        /// 直接获取所有节点的总大小（指子节点需要占据的边大距离+父节点的大小）
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            // A null node gives Size.Empty and leaves nothing cached.
            if (node == null)
            {
                return System.Windows.Size.Empty;
            }
            double parentWidth = node.Size.Width;
            double parentHeight = node.Size.Height;

            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }

            Size currSize = new Size(0, 0);
            List<MindBaseNode> childNodes = node.ChildNodes;
            //仅包含子节点的实际大小
            double subWidth = 0;
            double subHeight = 0;
            //总大小
            double wtotal = 0;
            double htotal = 0;

            double rHeight = 0.0;
            double rWidth = 0.0;
            double lHeight = 0.0;
            double lWidth = 0.0;
            double yGap = NodeYGap * 2;

            // hGap is the horizontal gap counted into this node's own width: 0 for the root,
            // NodeBigGap for a child of the root, NodeXGap deeper down.
            double hGap = 0;


            if (node.ParentNode == null)
            {
                htotal = parentHeight;
                wtotal = parentWidth;
            }
            else
            {
                // A non-root node reserves its gap in width and NodeYGap above and below in
                // height; for example, an 80x30 node under a main node measures 110x48 before its
                // children are added.
                if (node.ParentNode.ParentNode == null)
                {
                    hGap = NodeBigGap;
                }
                else
                {
                    hGap = NodeXGap;
                }
                wtotal = parentWidth + hGap;
                htotal = parentHeight + yGap;
            }
            double gap = hGap;
            // needHeight keeps this padded height of the node alone, before its children can
            // enlarge htotal; placement uses it to cancel the NodeYGap padding.
            double needHeight = htotal;

            // Same rule as the base measure: while this node is being dragged its model's
            // HideSubNode applies, otherwise Folded.
            bool hideSubNode = false;
            if (node.Map.DraggingNode == node)
            {
                hideSubNode = node.NodeModel.HideSubNode;
            }
            else
            {
                hideSubNode = node.Folded;
            }
            // The root always measures its children, even when folded or cut. Any other node skips
            // them when folded, hidden while dragged, or marked NeedCut, and its children caches
            // are then set to zero.
            if (node.ChildNodes.Count != 0 && ((!hideSubNode && !node.NeedCut) || node.ParentNode == null))
            {
                double childMaxWidth = 0;
                if (node.ParentNode == null)
                {
                    // At the root each side is measured on its own: child subtree heights add up
                    // down the column, and the width is the widest subtree. These raw sums are
                    // stored before the adjustments below, and placement centres each column on
                    // them.
                    foreach (var child in node.RightChildren)
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        Size childSize = GetTotalNeedsSizeForNode(child);
                        rHeight += childSize.Height;
                        rWidth = Math.Max(rWidth, childSize.Width);
                    }
                    foreach (var child in node.LeftChildren)
                    {
                        if (child == null)
                        {
                            continue;
                        }
                        Size childSize = GetTotalNeedsSizeForNode(child);
                        lHeight += childSize.Height;
                        lWidth = Math.Max(lWidth, childSize.Width);
                    }
                    node.LayoutPosiUtil.RightNeedsSize = new Size(rWidth, rHeight);
                    node.LayoutPosiUtil.LeftNeedsSize = new Size(lWidth, lHeight);
                }
                else
                {
                    // For a deeper node, subHeight is the sum of the children's band heights and
                    // childMaxWidth is the widest child subtree.
                    foreach (var child in childNodes)
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        Size childSize = GetTotalNeedsSizeForNode(child);
                        subHeight += childSize.Height;
                        childMaxWidth = Math.Max(childMaxWidth, childSize.Width);
                    }
                    node.LayoutPosiUtil.SubNeedsSize = new Size(childMaxWidth, subHeight);

                }


                //要求挂在根节点进行特殊考虑
                if (node.ParentNode == null)
                {
                    // At the root gap is 0, so each side spans the root width plus that side's
                    // widest subtree; the total mirrors the wider side so the root stays centred.
                    // Example: root width 100, right 300, left 200 gives 400 and 300, so wtotal =
                    // 400*2-100 = 700. Height is the taller column and never less than the root
                    // itself.
                    rWidth = childNodes.Count > 0 ? node.Width + gap * 2 + rWidth : node.Width + rWidth;
                    lWidth = childNodes.Count > 0 ? node.Width + gap * 2 + lWidth : node.Width + lWidth;
                    lHeight = Math.Max(lHeight, htotal);
                    rHeight = Math.Max(rHeight, htotal);
                    wtotal = Math.Max(lWidth, rWidth) * 2 - node.Width;
                    htotal = Math.Max(rHeight, lHeight);
                }
                else
                {
                    // Width is the node, its gap and the widest child subtree, for example 80 + 30
                    // + 200 = 310; height is the larger of the node's padded height and its
                    // children's column.
                    wtotal = childNodes.Count > 0 ? node.Width + gap + childMaxWidth : node.Width + childMaxWidth;
                    htotal = Math.Max(htotal, subHeight);
                }
            }
            else
            {
                node.LayoutPosiUtil.SubNeedsSize = new Size(0, 0);
                node.LayoutPosiUtil.LeftNeedsSize = new Size(0, 0);
                node.LayoutPosiUtil.RightNeedsSize = new Size(0, 0);
            }

            //父节点+子孙节点的大小便是以父节点为根的实际大小
            node.LayoutPosiUtil.TotalNeedsSize = new Size(wtotal, htotal);
            // Both cached values are read by LayoutNodeAndSubnodes and by the column methods
            // below.
            node.LayoutPosiUtil.needHeight = needHeight;
            return new Size(wtotal, htotal);
        }


        /// <summary>
        /// 经典布局中 不论如何布局子树 左右子树的子节点都是等边的
        /// 根节点居中对齐，子节点整体布局 并不考虑父节点 
        /// 主节点左右分开布局
        /// </summary>
        /// <param name="node"></param>
        /// <param name="origin"></param>
        /// <param name="animated"></param>

        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            if (node == null)
            {
                return;
            }
            MindMap mindMap = node.Map;
            Point nodeOrigin = new Point(0, 0);

            if (node.ParentNode == null)
            {
                // An origin of exactly (0,0) means the root is centred in the map: a 1000x800 map
                // with a 100x40 root gives (450,380). Any other origin is used directly as the
                // root's top-left corner.
                if (origin.X == 0 && origin.Y == 0)
                {
                    Size mapBound = new Size(mindMap.Width, mindMap.Height);
                    nodeOrigin = new Point((mapBound.Width - node.Width) / 2, (mapBound.Height - node.Height) / 2);
                }
                else
                {
                    nodeOrigin = origin;
                }
            }
            else
            {
                // The column methods pass the intended top of the node. For a non-root node
                // needHeight is Height + 2*NodeYGap, so the two terms cancel: height 30 with
                // NodeYGap 9 gives needHeight 48 and origin.Y + 9 - 9. This holds only while the
                // measure pass ran after the node's height last changed.
                nodeOrigin = new Point(origin.X, origin.Y - (node.Height - node.LayoutPosiUtil.needHeight) / 2 - NodeYGap);
            }

            node.Location = nodeOrigin;
            if (node.ParentNode != null)
            {
                // The fold button goes on the right when the node lies right of its parent, and
                // always on the right in print mode.
                if (node.Location.X > node.ParentNode.Location.X || IsPrintMode)
                {
                    node.FoldBtnPosition = FoldBtnPosition.Right;
                }
                else
                {
                    node.FoldBtnPosition = FoldBtnPosition.Left;
                }
            }
            if (node.ChildNodes.Count > 0)
            {
                // Children are placed only when the node is expanded and not cut, except that the
                // root always places them; otherwise they keep whatever Location they had.
                if ((!node.Folded && !node.NeedCut) || node.ParentNode == null)
                {
                    Point contentCore = centerOfRect(node.ContentRect);
                    double subnodeTargetX = 0;
                    double subnodeTargetY = 0;
                    //根节点
                    if (node.ParentNode == null)
                    {
                        // Each root column starts NodeBigGap away from the root and is centred
                        // vertically on the root's content using the raw column height from the
                        // measure pass. The left column's X marks its right edge, and
                        // LayoutLeftSubnodes subtracts each child's width.
                        double gap = NodeBigGap; 
                        //right
                        subnodeTargetX = node.Location.X + node.Width + gap;
                        subnodeTargetY = contentCore.Y - (node.LayoutPosiUtil.RightNeedsSize.Height) / 2;
                        LayoutRightSubnodes(node, node.RightChildren, new Point(subnodeTargetX, subnodeTargetY), animated);
                        //left
                        subnodeTargetX = node.Location.X - gap;
                        subnodeTargetY = contentCore.Y - (node.LayoutPosiUtil.LeftNeedsSize.Height) / 2;
                        LayoutLeftSubnodes(node, node.LeftChildren, new Point(subnodeTargetX, subnodeTargetY), animated);
                    }
                    //子节点
                    else
                    {
                        double gap = NodeXGap;
                        //right
                        if (node.Location.X > mindMap.RootNode.Location.X || IsPrintMode)
                        {
                            subnodeTargetX = node.Location.X + node.Width + gap;
                            subnodeTargetY = contentCore.Y - (node.LayoutPosiUtil.SubNeedsSize.Height) / 2;
                            LayoutRightSubnodes(node, node.ChildNodes, new Point(subnodeTargetX, subnodeTargetY), animated);
                        }
                        //left
                        else
                        {
                            subnodeTargetX = node.Location.X - gap;
                            subnodeTargetY = contentCore.Y - (node.LayoutPosiUtil.SubNeedsSize.Height) / 2;
                            LayoutLeftSubnodes(node, node.ChildNodes, new Point(subnodeTargetX, subnodeTargetY), animated);
                        }
                    }
                }
            }
        }

        public void LayoutRightSubnodes(MindBaseNode mapNode, List<MindBaseNode> nodes, Point origin, bool animate)
        {

            // Does nothing for a folded non-root parent; the root is laid out even when folded.
            if (mapNode.Folded && mapNode.ParentNode != null)
            {
                return;
            }
            double xOrigin = origin.X;
            double yOrigin = origin.Y;
            Point nodeContentOrigin;
            // A single child is centred on the parent's content and origin.Y is ignored; a null
            // single child places nothing.
            if (nodes.Count == 1)
            {
                nodeContentOrigin = centerOfRect(mapNode.ContentRect);
                MindBaseNode child = nodes[0];
                if (child != null)
                {
                    yOrigin = nodeContentOrigin.Y - child.Height / 2;
                    LayoutNodeAndSubnodes(child, new Point(xOrigin, yOrigin), animate);
                }
            }
            else
            {
                // With several children, each fills a band of its measured total height and is
                // centred in it. Example: starting at Y 200 with bands of 48 and 100 and child
                // heights of 30, the first child goes at 209 and the second at 248 + 35 = 283.
                foreach (MindBaseNode child in nodes)
                {
                    if (child == null)
                    {
                        continue;
                    }
                    LayoutNodeAndSubnodes(child, new Point(xOrigin, yOrigin+(child.LayoutPosiUtil.TotalNeedsSize.Height-child.Height)/2), animate);
                    yOrigin += child.LayoutPosiUtil.TotalNeedsSize.Height;
                }
            }
        }

        public void LayoutLeftSubnodes(MindBaseNode mapNode, List<MindBaseNode> nodes, Point origin, bool animate)
        {
            if (mapNode.Folded && mapNode.ParentNode != null)
            {
                return;
            }
            double xOrigin = origin.X;
            double yOrigin = origin.Y;
            Point nodeContentOrigin;
            if (nodes.Count == 1)
            {
                nodeContentOrigin = centerOfRect(mapNode.ContentRect);
                MindBaseNode child = nodes[0];
                if (child != null)
                {
                    yOrigin = nodeContentOrigin.Y - child.Height / 2;
                    // Same as the right column, except X is shifted left by the child's own width
                    // so that its right edge meets origin.X.
                    LayoutNodeAndSubnodes(child, new Point(xOrigin - child.Width, yOrigin), animate);
                }
            }
            else
            {
                foreach (MindBaseNode child in nodes)
                {
                    if (child == null)
                    {
                        continue;
                    }

                    LayoutNodeAndSubnodes(child, new Point(xOrigin - child.Width, yOrigin + (child.LayoutPosiUtil.TotalNeedsSize.Height-child.Height)/2), animate);
                    yOrigin += child.LayoutPosiUtil.TotalNeedsSize.Height;
                }
            }

        }
        #endregion


        #region 节点视觉上的连线
        public override void DrawConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            try
            {
                if (node == null)
                {
                    return;
                }
                if (node.ParentNode != null)
                {
                    double childX = 0, childY = 0, parentX = 0, parentY = 0;
                    // Endpoints sit on the facing vertical edges at mid-height, pulled 2 units
                    // inside each node; which edges face each other depends on whether the child
                    // lies right of its parent.
                    if (node.Location.X > node.ParentNode.Location.X)
                    {
                        childX = node.Location.X + 2;
                        childY = node.Location.Y + node.Height / 2;
                        parentX = node.ParentNode.Width + node.ParentNode.Location.X - 2;
                        parentY = node.ParentNode.Location.Y + node.ParentNode.Height / 2;
                    }
                    else 
                    {
                        childX = node.Location.X + node.Width - 2;
                        childY = node.Location.Y + node.Height / 2;
                        parentX = node.ParentNode.Location.X + 2;
                        parentY = node.ParentNode.Location.Y + node.ParentNode.Height / 2;
                    }
                    // The offsets are subtracted from both ends, shifting the whole curve; p1 is
                    // the child end and p2 the parent end.
                    Point p1 = new Point(childX - offsetX, childY - offsetY);
                    Point p2 = new Point(parentX - offsetX, parentY - offsetY);
                    // A nearly level connector is made exactly level by moving the parent end.
                    AccuratePathPoints(ref p1, ref p2, false);
                    // xFactorH puts each control point 60% of the way across from its end, and the
                    // small negative yFactorH pushes it 2% vertically past its end, so the curve
                    // leaves and arrives almost horizontally. Example: p1 (0,0) and p2 (100,50)
                    // give control points (60,-1) and (40,51).
                    double pointX1 = p1.X + (p2.X - p1.X) * xFactorH;
                    double pointY1 = p1.Y + (p2.Y - p1.Y) * yFactorH;
                    double pointX2 = p2.X - (p2.X - p1.X) * xFactorH;
                    double pointY2 = p2.Y - (p2.Y - p1.Y) * yFactorH;

                    Point point1 = new Point(pointX1, pointY1);//control point
                    Point point2 = new Point(pointX2, pointY2);//control point 
                    BezierSegment bs = new BezierSegment(point1, point2, p2, true);

                    List<BezierSegment> bsList = new List<BezierSegment>();
                    bsList.Add(bs);
                    PathFigure pathFigure = new PathFigure(p1, bsList, false);
                    List<PathFigure> geom = new List<PathFigure>();
                    geom.Add(pathFigure);

                    Pen p = new Pen(lineColor, 1);

                    // Label-type nodes get a dashed line; WPF measures the dash 3, gap 6 and
                    // offset 2 in pen thicknesses.
                    if (node.NodeModel.NodeType == MMNodeType.Label)
                    {
                        p.DashStyle = new DashStyle(new List<double>() { 3, 6 }, 2);
                    }
                    // Freezing makes the pen immutable, which lets WPF render it more cheaply.
                    if (p.CanFreeze)
                    {
                        p.Freeze();
                    }
                    drawer.DrawGeometry(null, p, new PathGeometry(geom));
                }
                // The recursion follows the same expanded tree as layout. Each child call has its
                // own try, so a failure in one subtree is reported and its siblings are still
                // drawn.
                if ((!node.Folded && !node.NeedCut) || node.ParentNode == null)
                {
                    foreach (var child in node.ChildNodes)
                    {
                        DrawConnetPath(child, lineColor, drawer, lineType, offsetX, offsetY);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are published on the shared event aggregator instead of reaching the
                // render call.
                TrackedMessage trackMsg = new TrackedMessage("绘制节点连线时出错！", Infrastucture.EventNames.MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackMsg);
            }
        }


        #endregion

        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            // node is the dragged node, sourcePosition the point where the drag began, and
            // currentPosition the pointer now. All three indexes start at -1, which is also what a
            // root node gets back.
            int totalIndex = -1;
            int leftIndex = -1;
            int rightIndex = -1;
            NodeIndex nodeIndex = new NodeIndex(leftIndex, rightIndex, totalIndex);
            // The indexes are first set to the node's current positions, so any path that finds no
            // better target returns those.
            if (node.ParentNode != null)
            {
                MindBaseNode parent = node.ParentNode;
                if (parent.LeftChildren.Contains(node))
                {
                    nodeIndex.LeftIndex = parent.LeftChildren.IndexOf(node);
                }
                if (parent.RightChildren.Contains(node))
                {
                    nodeIndex.RightIndex = parent.RightChildren.IndexOf(node);
                }
                if (parent.ChildNodes.Contains(node))
                {
                    nodeIndex.TotalIndex = parent.ChildNodes.IndexOf(node);
                }
                double gap = 0;
                bool hasFind = false;
                bool inTheRight = false;
                List<MindBaseNode> children = new List<MindBaseNode>();
                int originalIndex = 0;
                // For a main node the side is judged against the root's Location.X, its left edge:
                // the drag start picks the list the node leaves, and the current pointer picks the
                // list it joins.
                if (parent.ParentNode == null)
                {
                    if (sourcePosition.X > (parent.Location.X))
                    {
                        originalIndex = parent.RightChildren.IndexOf(node);
                        if (currentPosition.X >= parent.Location.X)
                        {
                            children.AddRange(parent.RightChildren);
                            gap = sourcePosition.Y - currentPosition.Y;
                            inTheRight = true;
                        }
                        else
                        {
                            // On crossing to the other side, the old side's index is cleared and
                            // the node goes before the first node there whose top lies below the
                            // pointer, or at Count when there is none. With tops 0, 60, 120, a
                            // pointer at 70 gives 2 and one at 130 gives 3. The result is returned
                            // at once.
                            nodeIndex.RightIndex = -1;
                            children.AddRange(parent.LeftChildren);
                            for (int i = 0; i < children.Count; i++)
                            {
                                MindBaseNode childNode = children[i];
                                if (childNode.Location.Y - currentPosition.Y > 0)
                                {
                                    hasFind = true;
                                    nodeIndex.LeftIndex = children.IndexOf(childNode);
                                    break;
                                }
                            }
                            if (!hasFind)
                            {
                                nodeIndex.LeftIndex = children.Count;
                            }
                            return nodeIndex;
                        }
                    }
                    else
                    {
                        originalIndex = parent.LeftChildren.IndexOf(node);
                        if (currentPosition.X < parent.Location.X)
                        {
                            children.AddRange(parent.LeftChildren);
                            gap = sourcePosition.Y - currentPosition.Y;
                        }
                        else
                        {
                            nodeIndex.LeftIndex = -1;
                            children.AddRange(parent.RightChildren);
                            inTheRight = true;
                            for (int i = 0; i < children.Count; i++)
                            {
                                MindBaseNode childNode = children[i];
                                if (childNode.Location.Y - currentPosition.Y > 0)
                                {
                                    hasFind = true;
                                    nodeIndex.RightIndex = children.IndexOf(childNode);
                                    break;
                                }
                            }
                            if (!hasFind)
                            {
                                nodeIndex.RightIndex = children.Count;
                            }
                            return nodeIndex;
                        }
                    }
                }
                else
                {   
                    // Below the main level, one ChildNodes list is both the source and the target.
                    gap = sourcePosition.Y - currentPosition.Y;
                    children.AddRange(parent.ChildNodes);
                    originalIndex = children.IndexOf(node);
                }
                // gap > 0 means the pointer moved up. The scan covers the siblings above the node
                // and takes the first whose top lies below the pointer. Example: tops 0, 60, 120,
                // node at 2, pointer at 50 gives index 1; a node already at index 0 comes back
                // unchanged.
                if (gap > 0)
                {
                    try
                    {
                        if (originalIndex == 0)
                        {
                            return nodeIndex;
                        }
                        for (int i = 0; i < originalIndex; i++)
                        {
                            MindBaseNode slibingNode = children[i];
                            if (-(currentPosition.Y - slibingNode.Location.Y) > 0)
                            {
                                hasFind = true;
                                if (i == originalIndex)
                                {
                                    break;
                                }
                                // A main node reports the index on its own side and clears the
                                // other side's index; a deeper node changes only TotalIndex.
                                if (parent.ParentNode == null)
                                {
                                    if (inTheRight)
                                    {
                                        nodeIndex.LeftIndex = -1;
                                        nodeIndex.RightIndex = i;
                                        break;
                                    }
                                    else
                                    {
                                        nodeIndex.RightIndex = -1;
                                        nodeIndex.LeftIndex = i;
                                        break;

                                    }
                                }
                                else
                                {
                                    nodeIndex.TotalIndex = i;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are published, and whatever indexes were set so far are still
                        // returned.
                        TrackedMessage trackMsg = new TrackedMessage(base.GetType().FullName, Infrastucture.EventNames.MessageType.Error, ex);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackMsg);
                    }

                }
                else
                {
                    try
                    {
                        // The pointer moved down or stayed level. The scan runs from the last
                        // sibling back to the node and takes the first whose bottom edge lies
                        // above the pointer, stopping without change if that sibling is the node
                        // itself. Example: tops 0, 60, 120, height 40, node at 0, pointer at 110:
                        // bottom 160 is below it, bottom 100 is above, so index 1.
                        if (originalIndex == children.Count - 1)
                        {
                            return nodeIndex;
                        }
                        for (int i = children.Count - 1; i >= originalIndex; i--)
                        {
                            MindBaseNode n = children[i];
                            if ((n.Location.Y + n.Height - currentPosition.Y) < 0)
                            {
                                int index = children.IndexOf(n);
                                if (index == originalIndex)
                                {
                                    break;
                                }
                                if (parent.ParentNode == null)
                                {
                                    if (inTheRight)
                                    {
                                        nodeIndex.RightIndex = index;
                                        nodeIndex.LeftIndex = -1;
                                        break;
                                    }
                                    else
                                    {
                                        nodeIndex.LeftIndex = index;
                                        nodeIndex.RightIndex = -1;
                                        break;
                                    }
                                }
                                else
                                {
                                    nodeIndex.TotalIndex = index;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackedMessage trackMsg = new TrackedMessage(base.GetType().FullName, Infrastucture.EventNames.MessageType.Error, ex);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackMsg);
                    }
                }
            }
            return nodeIndex;

        }
    }
}
