/*
 * Lays out a mind-map tree from top to bottom: each node's children sit in one row below it, from
 * left to right, centred under the parent. GetTotalNeedsSizeForNode works out subtree sizes from
 * the leaves up and stores them, with the vertical gap, in each node's LayoutPosiUtil.
 * LayoutNodeAndSubnodes then sets Location from the root down using those values, so it must
 * follow the sizing pass. DrawConnetPath draws the parent-to-child lines recursively, and
 * GetNodeInsertIndexWithMousePosition turns a horizontal drag into a new sibling index.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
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
    /// 垂直布局的布局组件，镜像关系位于中心节点上下
    /// </summary>
    public class VerticalLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// This is the extra horizontal shift for a root that is placed automatically. The
        /// constructor always replaces the initial value.
        /// </summary>
        private double DefLeftMargin = 36;

        public VerticalLayoutHelper()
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

            NodeXGap = 5;
            NodeYGap = 30;

            DefLeftMargin =Convert.ToDouble(ConfigurationManager.AppSettings["DefLeftMargin"]);
        }

        #region 根据鼠标绘制的位置，来获取应该插入节点的位置索引
        /// <summary>
        /// Starts from the indexes that GetNodeIndex gives for the node, and replaces TotalIndex
        /// when the mouse has moved past a sibling. When nodeOrPos.X is greater than the mouse X,
        /// the leftward search runs. A root node gets its indexes back unchanged.
        /// </summary>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point mousePosition,Point nodeOrPos)
        {
            if (node == null) return null;

            NodeIndex index = node.GetNodeIndex();


            //同坐在父节点的总长度拿到
            if (node.ParentNode != null)
            {
                //计算出节点的插入位置

                List<MindBaseNode> children = new List<MindBaseNode>();
                children.AddRange(node.ParentNode.ChildNodes);
                int position = children.IndexOf(node);

                //如果拖拽节点的位置在鼠标右侧，则向左
                if (nodeOrPos.X - mousePosition.X > 0)
                {
                     try
                     {
                         if (position==0)
                         {
                             return index;
                         }

                         // The leftward search scans the siblings from the first and takes the
                         // first whose left edge lies to the right of the mouse. Example: left
                         // edges 0, 100 and 200, dragged node at index 2, mouse X 50. Index 0
                         // gives -50; index 1 gives 50, so TotalIndex becomes 1.
                         for (var i = 0; i < position; i++)
                         {
                             MindBaseNode curNode = children[i];
                             if ((curNode.Location.X - mousePosition.X) > 0 )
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
                     catch (Exception ex)
                     {
                         // A failure is published as an error message through the Prism event
                         // aggregator, and the indexes found so far are returned.
                         TrackedMessage message = new TrackedMessage(GetType().FullName, MessageType.Error, ex);
                         EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                     }
                 }
                //否则向右
                else
                {
                    try
                    {
                        if (position == children.Count - 1)
                        {
                            return index;
                        }

                        // The rightward search scans back from the last sibling to the dragged one
                        // and takes the first whose right edge lies to the left of the mouse.
                        // Reaching the dragged node leaves TotalIndex unchanged. Example: left
                        // edges 0, 100 and 200, width 80, dragged node at index 0, mouse X 190.
                        // Index 2 gives 90; index 1 gives -10, so TotalIndex becomes 1.
                        for (var i = children.Count-1; i >=position; i--)
                        {
                            MindBaseNode curNode = children[i];
                            if ((curNode.Location.X + curNode.Width - mousePosition.X) < 0 )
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
                    catch (Exception ex)
                    {
                        TrackedMessage message = new TrackedMessage(GetType().FullName, MessageType.Error, ex);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    }
                }
            }

            return index;
        }

        #endregion




        /// <summary>
        /// 获取节点所需的宽度（包括子元素）
        /// </summary>
        /// <returns></returns>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            if (node == null)
            {
                return Size.Empty;
            }

            //根据不同节点获取不同的宽度
            double needsWidth = node.Size.Width;
            double needsHeight = node.Size.Height;

            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }

            LayoutPostionUtil layoutPosi = node.LayoutPosiUtil;

            //子级节点的宽高
            double subWidth = 0;
            double subHeight = 0;

            //子树所需的宽度和高度
            double totalWidth = 0;
            double totalHeight = 0;
            Size needsSize = new Size(0, 0);

            //加上两端和当前节点的宽度
            double newGap = NodeXGap + NodeXGap;

            //高度间隔
            double distanceHeight = NodeYGap;

            double gap = distanceHeight;

            // A non-root node reserves NodeXGap on each side, so with the constructor's values a
            // node 80 wide needs 90.
            if (node.ParentNode != null)
            {
                needsWidth = node.Size.Width + newGap;
            }

            bool isFolded = false;

            // A node that is being dragged uses its model's HideSubNode flag, in place of Folded,
            // to decide whether its children count.
            if (node.Map.DraggingNode == node)
            {
                isFolded = node.NodeModel.HideSubNode;
            }
            else
            {
                isFolded = node.Folded;
            }

            if (node.ChildNodes.Count != 0)
            {
                if ((!isFolded && !node.NeedCut) || node.ParentNode == null)
                {
                    double maxChildHeight = 0;

                    // The children's subtree widths add up to the row width, and maxChildHeight
                    // holds the largest child subtree height.
                    foreach (MindBaseNode subNode in node.ChildNodes)
                    {
                        if (subNode != null)
                        {
                            Size subNodeSize = GetTotalNeedsSizeForNode(subNode);

                            totalWidth += subNodeSize.Width;
                            maxChildHeight = Math.Max(maxChildHeight, subNodeSize.Height);
                        }
                    }

                    // When there are several children and the line type is not Poly, the gap
                    // below the node is raised to (total child width / 2.5) / MaxDegress, if that
                    // is larger, whenever needBiggerHeight returns true for the two half-widths
                    // and the current gap.
                    if (node.ChildNodes.Count != 1 && node.NodeModel.MapModel.LineType != MMLineType.Poly)
                    {
                        if (needBiggerHeight(new Point(needsWidth/2, 0), new Point(totalWidth/2, gap)))
                        {
                            gap = Math.Max(gap, (totalWidth/2.5)/MaxDegress);
                        }
                    }

                    // The subtree height is the node height plus the gap plus the tallest child
                    // subtree. SubNeedsSize records the row width and that tallest height, and it
                    // stays (0,0) for leaves and collapsed nodes.
                    totalHeight = node.Size.Height + gap + maxChildHeight;
                    subHeight = maxChildHeight;

                    subWidth = totalWidth;

                   
                }
                else
                {
                    totalWidth = node.Size.Width;
                    totalHeight = node.Size.Height;
                }
            }
            else
            {
                totalWidth = node.Size.Width;
                totalHeight = node.Size.Height;
            }

            //最终需要的总宽高
            needsSize = new Size(Math.Max(totalWidth, needsWidth), totalHeight);

            node.LayoutPosiUtil.TotalNeedsSize = needsSize;
            node.LayoutPosiUtil.SubNeedsSize = new Size(subWidth, subHeight);

            node.LayoutPosiUtil.Gap = gap;

            return needsSize;
        }

        /// <summary>
        /// 按照布局方式给当前节点及其所有子节点设置布局位置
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

            MindMap map = node.Map;
        
            Point newPoint = new Point(0, 0);

            // Only a root passed (0,0) is placed automatically: 50 from the top, centred
            // horizontally in the map and shifted by DefLeftMargin. If the map is narrower than
            // the node, the node starts at x 0.
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                //默认偏移左侧边距
                double defX = 0;
                double mapWidth = map.Width;
                if (mapWidth < node.Width)
                {
                    defX = 0;
                }
                else
                {
                    defX = (mapWidth - node.Width) / 2 + DefLeftMargin;
                }

                newPoint = new Point(defX, 50);
            }
            else
            {
                newPoint = new Point(origin.X, origin.Y);
                }

            node.Location = newPoint;

            //Set fold button position
            if (node.ParentNode != null)
            {
                // Only non-root nodes get a bottom fold button; the root keeps whatever position
                // it already had.
                node.FoldBtnPosition = FoldBtnPosition.Bottom;
            }

            //如果 节点被移动，直接退出
            if (map.DraggingNode == node)
            {
                // The dragged node takes its origin, but its children keep their current
                // positions.
                return;
            }

            //子级的节点接锚点位置
            if (node.ChildNodes.Count != 0)
            {
                if (!node.Folded && !node.NeedCut || node.ParentNode == null)
                {
                    Point nodeCenter = centerOfRect(new Rect(new Point(node.Location.X, node.Location.Y),
                        new Size(node.Width, node.Height)));

                    //在节点的下侧布局所有子节点
                    var childrenLayoutBeginY = 0.0;
                    // The row's left edge works out to the parent's centre X minus half of
                    // SubNeedsSize.Width, so the row is centred under the parent. The row's top is
                    // Gap below the node.
                    var childrenLayoutBeginX = 0.0;

                    //左下角的坐标
                    childrenLayoutBeginX = nodeCenter.X - node.LayoutPosiUtil.TotalNeedsSize.Width/2 +
                                           (node.LayoutPosiUtil.TotalNeedsSize.Width - node.LayoutPosiUtil.SubNeedsSize.Width)/
                                           2;

                    childrenLayoutBeginY = node.Location.Y + node.Height + node.LayoutPosiUtil.Gap;

                    foreach (MindBaseNode subNode in node.ChildNodes)
                    {
                        if (subNode != null)
                        {
                            // Each child is centred in its slot, and then the cursor moves right
                            // by the slot width. Example: parent centre X 200 and a row 140 wide,
                            // so the row starts at 130. The first child, 60 wide in a 70 slot,
                            // goes at 135. The next slot starts at 200, so the second child goes
                            // at 205, giving centres 165 and 235 around 200.
                            LayoutNodeAndSubnodes(subNode,
                                new Point(childrenLayoutBeginX + (subNode.LayoutPosiUtil.TotalNeedsSize.Width-subNode.Width)/2,
                                childrenLayoutBeginY), animated);

                            childrenLayoutBeginX += subNode.LayoutPosiUtil.TotalNeedsSize.Width;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 绘制连线
        /// </summary>
        /// <returns></returns>
        public override void DrawConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            // Draws the line from the parent into this node, then recurses into the visible
            // children. A node flagged Moving returns at once, so neither its line nor any line
            // below it is drawn. Exceptions are caught and dropped, so a failure ends drawing of
            // that subtree without any message.
            try
            {
                if (node == null) return;

                //如果是移动中的节点，则跳过
                if (node.Moving)
                {
                    return;
                }
               
                var pen = new Pen(lineColor, 1);

                // No line is drawn into the root or into the node being dragged, but the dragged
                // node's children are still visited below.
                if (node.ParentNode != null && node.Map.DraggingNode != node)
                {
                    //虚线
                    if (node.NodeModel.NodeType == MMNodeType.Label)
                    {
                        var list = new DoubleCollection
                        {
                            3,
                            6
                        };
                        pen.DashStyle = new DashStyle(list, 2);
                    }

                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }
                    //手动进行边界控制的,因为贝塞尔曲线弯曲会因为系数大而有时超过边界框
                    //如果直接设置父节点边界框会导致误判重叠
                    Point startPoint = node.ParentNode.GetDrawLineStartPoint();
                    startPoint.X -= offsetX;
                    startPoint.Y -= offsetY;
                    Point endPoint = node.GetDrawLineEndPoint();

                    endPoint.X -= offsetX;
                    endPoint.Y -= offsetY;
                    AccuratePathPoints(ref startPoint, ref endPoint, true);

                    
                    if (lineType == MMLineType.Poly)
                    {
                        // Poly draws an elbow: down from the start to one third of the
                        // vertical distance, across, then down to the end. Example: a start of
                        // (100,0) and an end of (160,90) give corners at (100,30) and (160,30).
                        Point control1 = new Point(startPoint.X, (endPoint.Y - startPoint.Y)/3+startPoint.Y);
                        Point control2 = new Point(endPoint.X, (endPoint.Y - startPoint.Y) / 3 + startPoint.Y);

                        drawer.DrawLine(pen, startPoint, control1);
                        drawer.DrawLine(pen, control1, control2);
                        drawer.DrawLine(pen, control2, endPoint);
                    }
                    else
                    {
                      
                        // Every other line type is a single straight segment between the two
                        // points.
                        drawer.DrawLine(pen, startPoint, endPoint);
                    }


                }

                // The children of collapsed non-root nodes are not shown, so their lines are
                // skipped. A null child returns at the top of the recursive call.
                if ((!node.Folded && !node.NeedCut) || node.ParentNode == null)
                {
                    //绘制子节点的连接线
                    foreach (MindBaseNode subNode in node.ChildNodes)
                    {
                        DrawConnetPath(subNode, lineColor, drawer, lineType, offsetX, offsetY);
                    }
                }
            }
            catch (Exception)
            {
              
            }
        }
    }
}
