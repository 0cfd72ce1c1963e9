/*
 * Implements the map's editing and output operations: cut, paste of copied node models or
 * clipboard images, deletion, undo and redo, print rendering, appearance reset and forwarding of
 * IME input. Each change to the tree runs through RunUndoTransection. Before the work it registers
 * an undoable step that opens a data transaction and calls renderMap(false). After the work it
 * registers a step that calls renderMap(true), checks file modification and ends the transaction,
 * so undo and redo are bracketed the same way. Paste and delete both narrow a multi-node set to
 * its topmost members, because acting on an ancestor already covers its descendants. Printing
 * splits the map into cut nodes, renders each subtree to a bitmap fitted to the A4 aspect ratio,
 * then restores the fold state and scroll position.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using DAL;
using FormulaTextEditor.Controls;
using Infrastucture;
using Infrastucture.EventNames;
using MindMath.Controls;
using MindMath.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.Layout;
using WPFMindControls.Node;
using WPFMindControls.Render;
using Point = System.Windows.Point;

namespace WPFMindControls.Map
{
    public partial class MindMap : IKeyboardOwner
    {
        public delegate void MutiNodesEventHandle(List<MindBaseNode> selectedNodes);
        public delegate void MapModelArgEventHandle(MapModel mapModel);
        public delegate LatexInfo FormulaAssociateEventHandle(MindNormalNode node, AssociateTextInfo text, string structLatex);
        public delegate MessageBoxResult MessageBoxDele();

        public delegate void NodeModelEventHandle(NodeModel node);

        public delegate void NodeLinkEventHandle(string linkID);

        public delegate void NodeEventHandle(MindBaseNode node);

        public delegate void NoArgsMapEventHandle();

        public delegate void InfoTipDele(string info);

        public delegate bool SendEventHandle(KeyEventArgs e);

        /// <summary>
        /// These brushes are static, so every MindMap instance shares the same fixed ARGB colours.
        /// </summary>
        public static System.Windows.Media.Brush VisualButtonBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 140, 142, 153));
        public static System.Windows.Media.Brush SubmapBtnBackBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 254, 192));
        public static System.Windows.Media.Brush SubmapBtnForeBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 234, 172, 68));

        #region 私有变量
        private static readonly FontStyle fontStyle = FontStyles.Normal;
        private static readonly FontWeight fontWeight = FontWeights.Medium;
        private static readonly CultureInfo TextCultureInfo = CultureInfo.GetCultureInfo("en-us");
        private static readonly Brush TextForegroundBrush = Brushes.Black;
        private static Point TextOrigin = new Point(20, 20);

        /// <summary>
        /// Static, so a single count is shared by every MindMap instance.
        /// </summary>
        private static int nodeCount = 0;
        #endregion

        /// <summary>
        /// The copy is taken before deletion so the pasteboard holds the nodes. DeleteNode is
        /// called without its confirmation prompt. On a store other than Local, DeleteNode returns
        /// at once, so a cut there only copies.
        /// </summary>
        public void CutNode(List<MindBaseNode> nodes)
        {
            CopyNode(nodes);
            DeleteNode(nodes, false);
        }

        /// <summary>
        /// Label nodes cannot take children, so a paste onto one is refused with a warning. A
        /// system clipboard image is tried first, and model paste runs only when that returns
        /// false.
        /// </summary>
        public void PasteNode(MindBaseNode targetNode)
        {
            if (targetNode.NodeModel.NodeType == MMNodeType.Label)
            {
                ShowWarning("无法粘贴至标注节点");
                return;
            }

            //优先粘贴系统中剪切板数据 -- 支持系统截图的粘贴
            if (PasteSystemClipBoradImage(targetNode))
                return;

            // The pasteboard keeps these models after a paste, so pasting again reuses the same
            // list.
            var rawPasteNodeModels = PasteBoard.DefaultPasteBoard().pasteNodeModels;

            List<NodeModel> enableCopyModels = new List<NodeModel>();

            if (rawPasteNodeModels.Count > 0)
            {
                // The whole paste runs inside one data change action. The target is unfolded first
                // so the pasted children are visible once the map refreshes.
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    targetNode.UnfoldSelf(false, false);
                    RunUndoTransection(() =>
                    {
                        foreach (var model in rawPasteNodeModels)
                        {
                            bool hasParentBeenCopied = false;

                            // The walk climbs the whole ancestor chain, not just the direct
                            // parent. If the list holds A and a grandchild C of A but not C's
                            // parent, C is still skipped, because pasting A is relied on to bring
                            // C along.
                            var parentNode = model.ParentNodeModel;
                            while (parentNode != null)
                            {
                                if (rawPasteNodeModels.Contains(parentNode))
                                {
                                    hasParentBeenCopied = true;
                                    break;
                                }
                                else
                                {
                                    parentNode = parentNode.ParentNodeModel;
                                }
                            }

                            if (hasParentBeenCopied)
                            {
                                // 如果已经确定父节点被复制，则不需要复制子节点
                                continue;
                            }

                            enableCopyModels.Add(model);
                        }

                        // do copy
                        foreach (var pasteModel in enableCopyModels)
                        {
                            // This assigns the current map to the pasteboard's own model before it
                            // is copied, so a model copied from another map is repointed at this
                            // one.
                            pasteModel.MapModel = MapModel;
                            NodeRepository nodeRepository = new NodeRepository(DatabaseType);
                            NodeModel newModel = nodeRepository.CopyNodeModel(pasteModel, false, true);

                            // Ordinary node types are set one level below the target and capped at
                            // Normal. Label and later types keep their own type.
                            if (newModel.NodeType < MMNodeType.Label)
                            {
                                // Example: if the target's type sits directly above Normal, the
                                // pasted node becomes Normal. A target at Normal also yields
                                // Normal, because of the cap.
                                newModel.NodeType = (MMNodeType)Math.Min((int)targetNode.NodeModel.NodeType + 1, (int)MMNodeType.Normal);
                            }

                            // Both closures look up the parent by Identifier each time they run
                            // rather than holding targetNode, so redo and undo act on whatever
                            // control holds that identifier at that moment.
                            MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                            {
                                var parentModelNode = RootNode.GetNodeFromNodeTree(targetNode.NodeModel.Identifier);
                                parentModelNode.PasteModel(newModel, false);
                            },
                            () =>
                            {
                                var parentModelNode = RootNode.GetNodeFromNodeTree(targetNode.NodeModel.Identifier);
                                parentModelNode.UnpasteModel(newModel, false);
                            });

                        }

                    }, needSaveData: true, needRefreshMap: true);

                });
            }
        }

        public bool PasteSystemClipBoradImage(MindBaseNode targetNode)
        {
            // When the pasteboard reports an in-app Custom copy, the system clipboard is ignored
            // and model paste goes ahead.
            if (PasteBoard.DefaultPasteBoard().VaildPasteType == CurrentVaildPasteType.Custom)
                return false;

            try
            {
                var bmSource = System.Windows.Clipboard.GetImage();
                var dataObject = System.Windows.Clipboard.GetDataObject();
                // Only an InteropBitmap counts as a clipboard image here; any other image source
                // falls through to the file-drop check.
                if (bmSource is InteropBitmap)
                {
                    targetNode.UnfoldSelf(false, false);
                    NewImageNode(targetNode, bmSource);
                    return true;
                }
                else
                {
                    if (dataObject.GetDataPresent(DataFormats.FileDrop))
                    {

                        string[] files = (string[])dataObject.GetData(DataFormats.FileDrop);

                        if (files == null || files.Count() <= 0)
                        {
                            return false;
                        }

                        // Each non-empty path becomes its own image node under the target. If a
                        // file cannot be opened as a bitmap, the exception lands in the catch
                        // below and false is returned, but nodes already added for earlier files
                        // remain.
                        foreach (var file in files)
                        {
                            if (!string.IsNullOrEmpty(file))
                            {
                                // Each bitmap is compressed to under one MB through NodeRepository
                                // before conversion. The using block disposes the System.Drawing
                                // bitmap once the WPF image has been built from it.
                                using (var bitmap = new System.Drawing.Bitmap(file))
                                {
                                    //transform a bitmap to bitmapSource with the same resources
                                    var compressedBitmap = NodeRepository.CompressBitmapToLessThanOneMB(bitmap);
                                    var bitmapImage = ConvertImageToBitmapImage(compressedBitmap);

                                    targetNode.UnfoldSelf(false, false);
                                    NewImageNode(targetNode, bitmapImage);
                                }
                            }
                        }

                        // True is returned whenever the drop list was non-empty, even if every
                        // path in it was empty and nothing was added.
                        return true;
                    }
                    else
                    {
                        // Clipboard data that is neither an image nor a file drop publishes an
                        // Assert message and then reaches the final return false, so model paste
                        // is tried next.
                        var tm = new TrackedMessage("The data in system clipboard is not Bitmap or FileDrop format !！", MessageType.Assert);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any clipboard or file failure is reported through the event aggregator as an
                // Error message. False is returned so the caller goes on to model paste.
                var tm = new TrackedMessage("从剪切板粘贴图片节点时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(tm);

                return false;
            }

            return false;
        }

        /// <summary>
        /// Deletion works only on maps of the local store. Any other store returns
        /// silently.
        /// </summary>
        public void DeleteNode(List<MindBaseNode> deleteNodes, bool showTipWindow = true)
        {
            if (DatabaseType != DatabaseType.Local)
            {
                return;
            }

            if (deleteNodes.Count == 0)
                return;

            // The root check here covers only a single-node request. With several nodes, the root
            // has no ParentNode and is passed over inside the loop.
            if (deleteNodes.Count == 1)
            {
                var node = deleteNodes.FirstOrDefault();
                if (node != null && node.NodeModel.Identifier.Equals(MapModel.RootNodeModel.Identifier))
                {
                    ErrorInfoShow?.Invoke("根节点无法被删除");
                    return;
                }
            }

            if (deleteNodes.Any())
            {
                // The prompt appears only when showTipWindow is true and a DeleTipShow handler is
                // set. Only OK or Yes lets deletion continue.
                if (showTipWindow && DeleTipShow != null)
                {
                    var result = DeleTipShow();
                    if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
                    {
                    }
                    else
                    {
                        // On cancel, stopNewNode is held true for about 100 ms by a thread-pool
                        // task and then cleared. The flag is written from that background thread
                        // without synchronisation.
                        stopNewNode = true;
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(100);
                            stopNewNode = false;
                        });
                        return;
                    }
                }

                // The array snapshot is taken because the loop below removes entries from
                // CurrentSelectedNodes, and the caller's list may be that same collection.
                var nodes = deleteNodes.ToArray();

                RunUndoTransection(() =>
                {
                    foreach (var mmBaseNode in nodes)
                    {
                        mmBaseNode.Selected = false;
                        // A node no longer in the tree, for example one already removed with an
                        // ancestor, gets the error message instead of a delete.
                        if (!RootNode.NodeTreeContainNode(mmBaseNode))
                        {
                            ErrorInfoShow?.Invoke("根节点无法被删除");
                        }
                        else if (mmBaseNode.ParentNode != null)
                        {
                            // The child index is captured before removal, so undo can reinsert the
                            // control at the same position among its siblings.
                            var index = mmBaseNode.GetNodeIndex();
                            var parentNode = mmBaseNode.ParentNode;
                            // The walk climbs ancestors. If one of them is also in the delete set,
                            // this node is skipped, because deleting that ancestor removes it.
                            // Only when no listed ancestor exists and the top is reached is the
                            // delete registered. So for a set {A, child B}, only A is deleted.
                            while (parentNode != null)
                            {
                                if (parentNode.ParentNode == null)
                                {
                                    // The redo step works by identifier through
                                    // DeleteNode(NodeModel). The undo step re-adds the captured
                                    // control object at its old index.
                                    MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                                    {
                                        RootNode.GetNodeFromNodeTree(mmBaseNode.NodeModel.Identifier);
                                        DeleteNode(mmBaseNode.NodeModel);
                                    },
                                    () =>
                                    {
                                        AddNodeControl(mmBaseNode, index);
                                    });
                                    break;
                                }
                                else if (nodes.Contains(parentNode) == true)
                                {
                                    break;
                                }
                                parentNode = parentNode.ParentNode;
                            }

                            // The node leaves the selection whether it was deleted or skipped
                            // because of a listed ancestor.
                            if (CurrentSelectedNodes.Contains(mmBaseNode)) CurrentSelectedNodes.Remove(mmBaseNode);
                        }
                    }
                }, needSaveData: true, needRefreshMap: true);
            }
        }

        public void DeleteNode(NodeModel nodeModel)
        {
            // The order is: the repository deletes the model under its parent, then the node's
            // descendant controls are removed from the map, then its own control, and finally it
            // is detached from its parent. The root, which has no ParentNode, only reaches the
            // repository call.
            NodeRepository nodeRepository = new NodeRepository(DatabaseType);
            MindBaseNode currentNode = RootNode.GetNodeFromNodeTree(nodeModel.Identifier);
            nodeRepository.Delete(nodeModel.ParentNodeModel, nodeModel);
            if (currentNode.ParentNode != null)
            {
                currentNode.RemoveAllChildrenFromMap();
                RemoveNode(currentNode);
                currentNode.ParentNode.RemoveChildNode(currentNode);
            }

            HideNewBtn();
        }

        public void Undo()
        {
            // Undo and Redo do nothing when the manager reports nothing to undo or redo, but the
            // button-state callback is raised either way so the toolbar always matches the
            // manager.
            if (this.MapModel.UndoMG.CanUndo())
            {
                this.MapModel.UndoMG.Undo();
            }

            RefreshUndoBtnState?.Invoke();
        }

        public void Redo()
        {
            if (this.MapModel.UndoMG.CanRedo())
            {
                this.MapModel.UndoMG.Redo();
            }

            RefreshUndoBtnState?.Invoke();
        }

        public List<BitmapSource> GetPrintImages()
        {
            // UnFoldState expands the tree for printing, and ReloadFoldState below restores it.
            // The scroll offset is saved first so the view can be rendered back where it was.
            RootNode.UnFoldState();

            Point scrollOffset = new Point(ScrollView.HorizontalOffset, ScrollView.VerticalOffset);

            // Cut nodes are marked NeedCut while they are collected. The flags are cleared only
            // after every page has rendered, because GetImageFromNode lays out each subtree
            // against them.
            var cutNodes = GetAllCutNode();
            sortPrintNodes(ref cutNodes);

            List<BitmapSource> bitmaps = new List<BitmapSource>();
            foreach (var node in cutNodes)
            {
                var bitmap = this.GetImageFromNode(node, needRefreshMap: false, printMode: true);
                if (bitmap != null)
                {
                    bitmaps.Add(bitmap);
                }
            }

            foreach (var node in cutNodes)
            {
                node.NeedCut = false;
            }

            // Because printing re-lays out nodes at print positions, the map is rendered again
            // from the saved scroll point.
            RootNode.ReloadFoldState();
            RenderWithInitPoint(scrollOffset);

            return bitmaps;
        }

        private void sortPrintNodes(ref List<MindBaseNode> nodes)
        {
            // Pages are ordered by node level, shallowest first. List.Sort is not stable, so nodes
            // on the same level may come in any order.
            nodes.Sort((a, b) =>
            {
                return a.GetNodeLevel().CompareTo(b.GetNodeLevel());
            });

            // Page numbers start at 1 and follow the sorted order. GetImageFromNode prints them as
            // PrintPageIndex.
            int index = 1;
            foreach (var node in nodes)
            {
                node.PrintPageIndex = index;
                index++;
            }
        }

        public RenderTargetBitmap GetImageFromNode(MindBaseNode node, bool needRefreshMap = true, bool printMode = false)
        {
            // IsPrintMode stays on for measuring and layout and is switched off again before the
            // bitmap is created. The node's own NeedCut is cleared so its subtree is measured
            // whole, then restored at the end.
            this._layoutHelper.IsPrintMode = true;
            bool savedNeedCut = node.NeedCut;
            node.NeedCut = false;
            var totalSize = this._layoutHelper.GetTotalNeedsSizeForNode(node);
            node.LoadAllNodeImage();
            // A fixed margin of 160 across and 60 down is added around the measured subtree.
            double width = totalSize.Width + 160;
            double height = totalSize.Height + 60;


            //保证横纵 & 填满推导出的打印纸张比例
            double ratio = 1.0;
            // In print mode, the short side is grown until width over height equals A4_Height over
            // A4_Width for a landscape shape, or A4_Width over A4_Height for a portrait one.
            // Content is therefore never cropped, and the +1 rounds up. A side is only ever
            // enlarged, never reduced.
            if (printMode)
            {
                // 长大于宽
                if (width > height)
                {
                    if (height / A4_Width * A4_Height < width)
                    {
                        height = width / A4_Height * A4_Width + 1;
                    }
                    else
                    {
                        width = height / A4_Width * A4_Height + 1;
                    }

                    // ratio is the page width divided by the A4 side it maps to. With the scale
                    // padding / ratio applied below, the output width comes to 1.5 × A4_Height
                    // pixels (landscape) or 1.5 × A4_Width (portrait), whatever the map size.
                    // Outside print mode, ratio stays 1 and the scale is simply 1.5.
                    ratio = width / A4_Height;
                }
                else
                {
                    if (width / A4_Width * A4_Height < height)
                    {
                        width = height / A4_Height * A4_Width + 1;
                    }
                    else
                    {
                        height = width / A4_Width * A4_Height + 1;
                    }

                    ratio = width / A4_Width;
                }
            }

            double x = 0;
            double y = 0;
            switch (this.MapModel.LayoutType)
            {
                // Vertical layout centres the node itself across the page and the whole subtree
                // height down it.
                case PageLayoutType.VertiLayout:
                    x = (width - node.Width) / 2;
                    y = (height - totalSize.Height) / 2;
                    break;
                // Horizontal layout centres the whole subtree width across the page and the node
                // itself down it.
                case PageLayoutType.HoriLayout:
                    x = (width - totalSize.Width) / 2;
                    y = height / 2 - node.Height / 2;
                    break;
                case PageLayoutType.Classical:
                    // When the classical root is printed, print-mode layout is turned off and the
                    // root is centred.
                    if (node == RootNode)
                    {
                        this._layoutHelper.IsPrintMode = false;
                        x = (width - node.Width) / 2;
                        y = height / 2 - node.Height / 2;
                    }
                    else
                    {
                        x = (width - totalSize.Width) / 2;
                        y = (height - node.Height) / 2;
                    }
                    break;
            }

            double padding = 1.5;
            // Layout is recomputed at the print origin. This moves the live nodes, which is why
            // GetPrintImages renders the map again afterwards.
            this._layoutHelper.LayoutNodeAndSubnodes(node, new Point(x, y), false);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                double padding2 = 100.5;
                var trans = new ScaleTransform(padding / ratio, padding / ratio);
                dc.PushTransform(trans);

                // The background rectangle is drawn in unscaled page units, so after the scale it
                // fills the whole bitmap.
                dc.DrawRectangle(this.backBrush, new Pen(Brushes.White, 0), new Rect(0, 0, width, height));
                GuidelineSet guidelines = new GuidelineSet(new double[] { padding2 }, new double[] { padding2 });
                dc.PushGuidelineSet(guidelines);


                SolidColorBrush lineColor = new SolidColorBrush(Skin.lineColor);
                // Connecting lines are drawn before the node, so the node and its subtree paint
                // over them. A folded node gets no lines.
                if (node.Folded == false)
                    foreach (var childNode in node.ChildNodes)
                    {
                        _layoutHelper.DrawConnetPath(childNode, lineColor, dc, MapModel.LineType);
                    }

                node.RenderInContext(dc);

                if (printMode)
                {
                    // Pushing ratio on top of padding / ratio leaves a net scale of 1.5. The page
                    // label therefore keeps the same size on every page, whatever the map's size.
                    dc.PushTransform(new ScaleTransform(ratio, ratio));

                    //donot use default typeFrace in MindMapParas-- its file not exist in app ,when app is building
                    var typeface = NodeRender.GetInstance().DefaultDrawer.Typeface;
                    var ft = new FormattedText($"页码{node.PrintPageIndex}", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 14, Brushes.White);
                    var textHeight = (int)ft.Height + 1;
                    var labelWidth = (int)ft.Width + 1 + 8;

                    var labelHeight = textHeight + 6;

                    // In this coordinate space the page is width / ratio wide, so the label sits
                    // 20 units from the right edge and 20 from the top. Its text is inset 4 across
                    // and 3 down.
                    var rect = new Rect((int)Math.Round(width / ratio) - labelWidth - 20, 20, labelWidth, labelHeight);
                    dc.PushGuidelineSet(GenerateGuidelines(rect.Location, rect.Size));
                    dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 51, 51, 51)), null, rect);
                    Point point = new Point(rect.X + 4, rect.Y + 3);

                    dc.DrawText(ft, point);
                    dc.PushTransform(new ScaleTransform(padding, padding));

                }
            }
            this._layoutHelper.IsPrintMode = false;
            // The bitmap takes its size from the drawn content bounds at 96 DPI, truncated to
            // whole pixels.
            var bitmap = new RenderTargetBitmap((int)visual.ContentBounds.Width, (int)visual.ContentBounds.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            node.NeedCut = savedNeedCut;
            return bitmap;
        }

        public List<MindBaseNode> GetAllCutNode()
        {
            // Each fitting node is marked NeedCut before the helper is asked again, and the loop
            // ends when it returns null. The root is added as a final page only if it was not
            // itself picked as a cut node.
            List<MindBaseNode> result = new List<MindBaseNode>();
            MindBaseNode cutNode;
            this._layoutHelper.GetFitNodeForSize(RootNode, out cutNode);
            while (cutNode != null)
            {
                result.Add(cutNode);
                cutNode.NeedCut = true;
                this._layoutHelper.GetFitNodeForSize(RootNode, out cutNode);
            }

            if (!RootNode.NeedCut)
            {
                result.Add(RootNode);
            }

            return result;
        }

        protected GuidelineSet GenerateGuidelines(Point location, Size size)
        {
            // Guidelines are placed half a pixel outside each edge so the rectangle snaps to
            // device pixels and its borders stay sharp.
            GuidelineSet gs = new GuidelineSet();
            gs.GuidelinesX.Add(location.X - 0.5);
            gs.GuidelinesX.Add(location.X + size.Width + 0.5);
            gs.GuidelinesY.Add(location.Y - 0.5);
            gs.GuidelinesY.Add(location.Y + size.Height + 0.5);
            return gs;
        }

        public void RunUndoTransection(Action action, bool needSaveData, bool needRefreshMap)
        {
            // Without an undo manager, the action itself is not run at all.
            if (MapModel.UndoMG == null)
                return;


            // The Local store uses the static DataInstanceManager transaction. Any other store
            // uses a TransactionManager created once per call, which the closures capture so that
            // redo and undo reuse that same instance.
            if (DatabaseType == DatabaseType.Local)
            {
                MapModel.UndoMG.runActionInUndoTransaction(
                () =>
                {
                    // This first step runs before the action: it begins the transaction and calls
                    // renderMap(false). If the undo manager replays undo steps in reverse
                    // registration order, its undo runs last, calling renderMap(true), checking
                    // file state and ending the transaction.
                    if (needSaveData | needRefreshMap)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(
                        () =>
                        {
                            if (needSaveData)
                            {
                                DataInstanceManager.BeginTransaction();
                            }
                            if (needRefreshMap)
                            {
                                renderMap(false);
                            }
                        },
                        () =>
                        {
                            if (needRefreshMap)
                            {
                                renderMap(true);
                            }
                            Business.FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.High);
                            if (needSaveData)
                            {
                                DataInstanceManager.EndTransaction();
                            }
                        }
                        );
                    }
                    // The action's own RunAndRegisterUndoAction calls fall between the two
                    // bracketing steps of the same undo transaction.
                    action();
                    // This closing step calls renderMap(true), runs the high-priority file-modify
                    // check and ends the transaction. Its undo reopens the transaction with
                    // renderMap(false), so an undo begins the same way a redo does.
                    if (needRefreshMap | needSaveData)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(
                        () =>
                        {
                            if (needRefreshMap)
                            {
                                renderMap(true);
                            }
                            Business.FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.High);
                            if (needSaveData)
                            {
                                DataInstanceManager.EndTransaction();
                            }
                        },
                        () =>
                        {
                            if (needRefreshMap)
                            {
                                renderMap(false);
                            }
                            if (needSaveData)
                            {
                                DataInstanceManager.BeginTransaction();
                            }
                        });
                    }
                });
            }
            else
            {
                // Here the file-modify check runs after EndTransaction, whereas the Local branch
                // runs it before.
                TransactionManager transaction = new TransactionManager(this.DatabaseType);
                MapModel.UndoMG.runActionInUndoTransaction(
                () =>
                {
                    if (needSaveData | needRefreshMap)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(
                        () =>
                        {
                            if (needSaveData)
                            {
                                transaction.BeginTransaction();
                            }
                            if (needRefreshMap)
                            {
                                renderMap(false);
                            }
                        },
                        () =>
                        {
                            if (needRefreshMap)
                            {
                                renderMap(true);
                            }
                            if (needSaveData)
                            {
                                transaction.EndTransaction();
                            }
                            Business.FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.High);
                        }
                        );
                    }
                    action();
                    if (needRefreshMap | needSaveData)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(
                        () =>
                        {
                            if (needRefreshMap)
                            {
                                renderMap(true);
                            }
                            if (needSaveData)
                            {
                                transaction.EndTransaction();
                            }
                            Business.FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.High);
                        },
                        () =>
                        {
                            if (needRefreshMap)
                            {
                                renderMap(false);
                            }
                            if (needSaveData)
                            {
                                transaction.BeginTransaction();
                            }
                        });
                    }
                });
            }
        }

        public void ShowWarning(string info)
        {
            WarningInfoShow?.Invoke(info);
        }

        /// <summary>
        /// The cleared nodes are saved and the map is reloaded to show them in the skin's style, as
        /// the label conversion does.
        /// </summary>
        public async void ClearAllCustomAppearance()
        {
            RootNode.ClearAllCustomAppearance();
            // Only the root and its direct children are gathered for saving. Deeper nodes cleared
            // by RootNode are not included in this list.
            List<NodeModel> changedNodeModels = RootNode.ChildNodes.Select(p => p.NodeModel).ToList();
            changedNodeModels.Add(RootNode.NodeModel);
            // The high modify priority is set with the current timestamp before the save.
            MapModel.SetHighModifyPriority(Common.Utils.GetCurrentTimeStamp());
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                new NodeRepository(DatabaseType).SaveToDatabase(changedNodeModels);
                new MapRepository(DatabaseType).SaveToDatabase(MapModel);
            });
            // The map is reloaded with the current skin so the cleared nodes redraw. Since the
            // method is async void, a failure in LoadData cannot be awaited or caught by the
            // caller.
            await LoadData(MapModel, Skin, DatabaseType);
        }

        public void RecordScrollLocation()
        {
            // A null map records nothing.
            if (MapModel != null)
                ConfigHelper.UpdatePageScrollPos(MapModel.Identifier, (int)ScrollView.HorizontalOffset, (int)ScrollView.VerticalOffset);
        }

        /// <summary>
        /// Each IME callback goes to the text editor of the node being edited and is ignored when
        /// no node is in edit mode.
        /// </summary>
        public override void OnIMEStartComposition()
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEStartComposition();
            }
        }

        public override void OnIMEComposition(string text)
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEComposition(text);
            }
        }

        public override void OnIMEEndComposition()
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEEndComposition();
            }
        }

        /// <summary>
        /// The bounds are stored on KeyboardHandler whether or not a node is being edited.
        /// </summary>
        public override void UpdateCompositionBounds(List<Rect> bounds)
        {
            KeyboardHandler.compositionBounds = bounds;
        }

        public override void OnIMEInput()
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEInput();
            }
        }
    }
}
