/*
 * Builds the right-click menus for mind-map nodes and carries out the actions chosen from them.
 * Two pieces of state drive the handlers. _EditingNode is set by popNodeEditContextMenu when a
 * normal node's text is being edited, and the formula, link and clipboard handlers read it.
 * _currentRightClickNode is used by the node-level handlers: delete, copy, cut, paste, submaps,
 * content maps, images, formula and link. Most node-level handlers publish a TrackedMessage
 * through the shared event aggregator. Those that change stored data run inside
 * DataInstanceManager.DataTransactionChangeAction, snapshot the node with FileModifyCheckManager
 * first and call CheckFileModifyState last. Several actions only raise an event, such as
 * NewSubmapEvent, NodeLinkInsert or GotoMap, and leave the work to its subscriber.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using DAL;
using FormulaCommons;
using FormulaTextEditor.Controls;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using Microsoft.Win32;
using MindNetCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace WPFMindControls.Map {
    public partial class MindMap: IKeyboardOwner {

        /// <summary>
        /// generate node conext menu
        /// </summary>
        private void popNodeEditContextMenu(MindBaseNode node)
        {
            // Only a MindNormalNode has a text editor whose links can be inspected; any other node
            // clears _EditingNode, so the text handlers below do nothing for it.
            if (node is MindNormalNode)
            {
                this._EditingNode = node as MindNormalNode;
            }
            else
            {
                this._EditingNode = null;
            }

            // A new menu is built on every call and assigned to this.ContextMenu at the end, so
            // its items always reflect the current selection and caret.
            ContextMenu contentMenu = new ContextMenu();
            contentMenu.MaxHeight = 600;

            // Insert Formula is always the first item; its handler only acts when _EditingNode is
            // set.
            MenuItem itemInsertFormula = WPFUtil.CreateMenuItem("插入公式", insertFormulaHandler);
            contentMenu.Items.Add(itemInsertFormula);

            // The link section appears only while a normal node is being edited.
            if (_EditingNode != null)
            {
                // Links inside the current selection are checked first; links at the caret are
                // checked only when the selection holds none.
                List<LinkInfo> linkinfos = _EditingNode.TextEditor.GetSelectionLink();
                if (linkinfos != null && linkinfos.Count > 0)
                {
                    //编辑链接，复制链接，清除链接
                    Separator separateItem = new Separator();
                    contentMenu.Items.Add(separateItem);
                    MenuItem ItemContentLinkEdit = WPFUtil.CreateMenuItem("编辑链接", contentLinkEdit);
                    MenuItem ItemContentLinkCopy = WPFUtil.CreateMenuItem("复制链接", contentLinkCopy);
                    MenuItem ItemContentLinkClear = WPFUtil.CreateMenuItem("清除链接", contentLinkClear);

                    // With several links selected, only Clear stays enabled and no Open item is
                    // added, because edit, copy and open need exactly one target.
                    if (linkinfos.Count > 1)
                    {
                        ItemContentLinkEdit.IsEnabled = false;
                        ItemContentLinkCopy.IsEnabled = false;
                        ItemContentLinkClear.IsEnabled = true;
                    }
                    else
                    {
                        // With exactly one link, Open is added before Edit, Copy and Clear, so it
                        // appears first in this group.
                        MenuItem ItemContentLinkOpen = WPFUtil.CreateMenuItem("打开链接", contentLinkOpen);
                        contentMenu.Items.Add(ItemContentLinkOpen);
                        ItemContentLinkEdit.IsEnabled = true;
                        ItemContentLinkCopy.IsEnabled = true;
                        ItemContentLinkClear.IsEnabled = true;
                    }

                    contentMenu.Items.Add(ItemContentLinkEdit);
                    contentMenu.Items.Add(ItemContentLinkCopy);
                    contentMenu.Items.Add(ItemContentLinkClear);
                }
                else
                {
                    // With no link in the selection, the link at the insertion point decides which
                    // items are offered.
                    linkinfos = _EditingNode.TextEditor.GetInsertLink();
                    // With no link at the caret, the menu offers Insert Link, and Paste Link only
                    // when the text clipboard currently holds a link.
                    if (linkinfos == null || linkinfos.Count <= 0)
                    {
                        Separator separateItem = new Separator();
                        contentMenu.Items.Add(separateItem);
                        MenuItem ItemContentLinkBind = WPFUtil.CreateMenuItem("插入链接", contentLinkBind);
                        contentMenu.Items.Add(ItemContentLinkBind);

                        // The paste item depends on the shared clipboard returned by
                        // DefaultClipBoard, so it appears only after something has set its Link.
                        if (TextClipBoard.DefaultClipBoard().Link != null)
                        {
                            MenuItem ItemContentLinkPaste = WPFUtil.CreateMenuItem("粘贴链接", contentLinkPaste);
                            contentMenu.Items.Add(ItemContentLinkPaste);
                        }
                    }
                    else if (linkinfos.Count == 1)
                    {
                        //编辑链接，复制链接，清除链接
                        Separator separateItem = new Separator();
                        // A single link at the caret gets the same group as a single selected
                        // link: Open, Edit, Copy and Clear.
                        contentMenu.Items.Add(separateItem);
                        MenuItem ItemContentLinkEdit = WPFUtil.CreateMenuItem("编辑链接", contentLinkEdit);
                        MenuItem ItemContentLinkCopy = WPFUtil.CreateMenuItem("复制链接", contentLinkCopy);
                        MenuItem ItemContentLinkClear = WPFUtil.CreateMenuItem("清除链接", contentLinkClear);

                        if (linkinfos.Count > 1)
                        {
                            ItemContentLinkEdit.IsEnabled = false;
                            ItemContentLinkCopy.IsEnabled = false;
                            ItemContentLinkClear.IsEnabled = true;
                        }
                        else
                        {
                            MenuItem ItemContentLinkOpen = WPFUtil.CreateMenuItem("打开链接", contentLinkOpen);
                            contentMenu.Items.Add(ItemContentLinkOpen);
                            ItemContentLinkEdit.IsEnabled = true;
                            ItemContentLinkCopy.IsEnabled = true;
                            ItemContentLinkClear.IsEnabled = true;
                        }

                        contentMenu.Items.Add(ItemContentLinkEdit);
                        contentMenu.Items.Add(ItemContentLinkCopy);
                        contentMenu.Items.Add(ItemContentLinkClear);
                    }
                }

                // This separator divides the link group from the clipboard items that follow.
                contentMenu.Items.Add(new Separator());
            }

            // Cut, Copy and Paste are always added, even for non-normal nodes; in that case
            // _EditingNode is null and the handlers do nothing.
            MenuItem ItemCut = WPFUtil.CreateMenuItem("剪切", contentCut);
            contentMenu.Items.Add(ItemCut);
            MenuItem ItemCopy = WPFUtil.CreateMenuItem("复制", contentCopy);
            contentMenu.Items.Add(ItemCopy);
            MenuItem ItemPaste = WPFUtil.CreateMenuItem("粘贴", contentPaste);
            contentMenu.Items.Add(ItemPaste);

            this.ContextMenu = contentMenu;
        }

        /// <summary>
        /// Inserts an empty LatexInfo through the editor's undo-aware insert, so the insertion can
        /// be undone like a text edit.
        /// </summary>
        private void insertFormulaHandler(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.InsertFormulaWithUndo(new MindMath.Data.LatexInfo());
            }
        }

        /// <summary>
        /// These three clipboard handlers pass straight to the editing node's text editor and are
        /// no-ops without an editing node.
        /// </summary>
        private void contentCut(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.Cut();
            }
        }
        private void contentCopy(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.Copy();
            }
        }
        private void contentPaste(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.Paste();
            }
        }


        /// <summary>
        /// Resolves the link the same way the menu did: selection links first, then the link at the
        /// caret. It acts only when exactly one link is found.
        /// </summary>
        private void contentLinkOpen(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                List<LinkInfo> linkinfos = this._EditingNode.TextEditor.GetSelectionLink();
                if (linkinfos == null || linkinfos.Count <= 0)
                {
                    linkinfos = this._EditingNode.TextEditor.GetInsertLink();
                }

                if (linkinfos != null && linkinfos.Count == 1)
                {
                    LinkInfo linkInfo = linkinfos[0];
                    // A link to another node takes precedence over a URI. Editing ends before
                    // NodeLinkGotoEvent is raised, so navigation does not happen while a node is
                    // still in edit mode.
                    if (!string.IsNullOrEmpty(linkInfo.LinkNodeId))
                    {
                        EndEditNode();
                        if (NodeLinkGotoEvent != null)
                        {
                            NodeLinkGotoEvent(linkInfo.LinkNodeId);
                        }
                    }
                    else if (!string.IsNullOrEmpty(linkInfo.LinkUri))
                    {
                        Uri webUri;
                        // Only absolute http or https URIs are opened, through the shell's default
                        // handler via Process.Start. Anything else produces a warning.
                        if (TryGetWebUri(linkInfo.LinkUri, out webUri))
                        {
                            System.Diagnostics.Process.Start(webUri.AbsoluteUri);
                            EndEditNode();
                        }
                        else
                        {
                            ShowWarning("无效的链接: " + linkInfo.LinkUri);
                        }
                    }
                    else
                    {
                        // With neither a node id nor a URI, the warning shows LinkPath, the only
                        // remaining field of the link.
                        ShowWarning("无效的链接: " + linkInfo.LinkPath);
                    }
                }
                else
                {
                    // This branch covers both no link found and several links found.
                    ShowWarning("无法打开所选的链接");
                }
            }
        }

        /// <summary>
        /// True only when the string parses as an absolute URI whose scheme is http or https. A
        /// bare host name without a scheme fails the absolute parse, and an absolute URI with a
        /// mailto or ftp scheme fails the scheme test.
        /// </summary>
        private static bool TryGetWebUri(string link, out Uri uri)
        {
            return Uri.TryCreate(link, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Raises NodeLinkInsert with the editing node; choosing and inserting the link is left to
        /// the subscriber.
        /// </summary>
        private void contentLinkBind(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                if (NodeLinkInsert != null)
                {
                    NodeLinkInsert(this._EditingNode);
                }
            }
        }


        /// <summary>
        /// Raises NodeLinkEdit for the editing node; the subscriber performs the edit.
        /// </summary>
        private void contentLinkEdit(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                if (NodeLinkEdit != null)
                {
                    NodeLinkEdit(this._EditingNode);
                }
            }
        }

        /// <summary>
        /// Copies the current link via the text editor; the menu enables this only for a single
        /// link.
        /// </summary>
        private void contentLinkCopy(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.LinkCopy();
            }
        }

        /// <summary>
        /// Pastes the link held by the text clipboard into the editing node's text; the menu offers
        /// this only when that clipboard holds a link.
        /// </summary>
        private void contentLinkPaste(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.LinkPaste(true);
            }
        }

        /// <summary>
        /// Removes the link or links found by the editor; this is the one link action enabled when
        /// several links are selected.
        /// </summary>
        private void contentLinkClear(object sender, RoutedEventArgs e)
        {
            if (this._EditingNode != null)
            {
                this._EditingNode.TextEditor.LinkRemove();
            }
        }


        /// <summary>
        /// Item_Delete_Click
        /// </summary>
        public void Item_Delete_Click(object sender, EventArgs e)
        {
            // The tracking message is published before the deletion, whatever nodes end up being
            // deleted.
            TrackedMessage message = new TrackedMessage("用户事件-删除节点", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // Deletes the current selection plus the right-clicked node, without a duplicate.
            // Example: with A and B selected, a right-click on C deletes A, B and C; a right-click
            // on A deletes A and B.
            List<MindBaseNode> toBeDeleteNode = new List<MindBaseNode>();
            toBeDeleteNode.AddRange(CurrentSelectedNodes);
            if (!toBeDeleteNode.Contains(_currentRightClickNode))
            {
                toBeDeleteNode.Add(_currentRightClickNode);
            }
            DeleteNode(toBeDeleteNode);
        }

        /// <summary>
        /// Item_CreateChildMap_Click
        /// </summary>
        private void Item_CreateChildMap_Click(object sender, EventArgs e)
        {
            // Every click publishes the tracking message, even when no node was right-clicked.
            TrackedMessage message = new TrackedMessage("用户事件-节点上创建子图", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Only the right-clicked node's model is handed to NewSubmapEvent; building the submap
            // is up to the subscriber.
            if (_currentRightClickNode != null)
            {
                var nodeModel = _currentRightClickNode.NodeModel;
                if (NewSubmapEvent != null)
                {
                    NewSubmapEvent(nodeModel);
                }
            }
        }

        /// <summary>
        /// Item_MoveAllChildsToChildMap_Click
        /// </summary>
        private void Item_MoveAllChildsToChildMap_Click(object sender, EventArgs e)
        {
            // Creates a new submap whose root copies the right-clicked node. The node's children
            // and their content maps move into it, inside one data transaction.
            TrackedMessage message = new TrackedMessage("用户事件-将子节点前移到子图", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null)
            {
                var node = _currentRightClickNode.NodeModel;
                //验证节点类型
                if (node.NodeType != MMNodeType.Image && node.NodeType != MMNodeType.Label)
                {
                    // The node's state before the change is recorded in the modify-check pool, so
                    // CheckFileModifyState at the end of the transaction can compare against it.
                    NodeModel preNode = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(node);
                    FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(node?.MapModel, new List<NodeModel> { preNode });
                    // All repository changes below run in one transaction, so the submap, the
                    // moved children and the moved maps change together.
                    DataInstanceManager.DataTransactionChangeAction(delegate ()
                    {
                        NodeRepository nodeReposity = new NodeRepository(this.DatabaseType);
                        MapRepository mapReposity = new MapRepository(this.DatabaseType);
                        //建子图

                        MapModel submap = new MapModel();
                        // The submap gets a fresh GUID identifier, which rootNode.MapIdentifier
                        // and the repository links below refer to.
                        submap.Identifier = Guid.NewGuid().ToString();
                        MapModel currentMap = node.MapModel;

                        //先增加到主图中
                        mapReposity.AddSubModel(submap, true, currentMap);

                        // The submap's root is a copy of the node, retyped as Root. Its
                        // content-map collections are replaced with empty ones, so the copy does
                        // not inherit the original node's content maps.
                        NodeModel rootNode = nodeReposity.CopySelf(node);
                        rootNode.NodeType = MMNodeType.Root;
                        rootNode.MapModel = submap;
                        rootNode.ContentMapIdentifiers = new ObservableCollection<string>();
                        rootNode.ContentMapModels = new ObservableCollection<MapModel>();
                        rootNode.MapIdentifier = submap.Identifier;
                        // The submap takes its name from the root's text and the workspace of the
                        // current map. SourceNodeModel links it back to the node it was made from.
                        submap.RootNodeModel = rootNode;
                        submap.RootNodeIdentifier = rootNode.Identifier;
                        submap.Name = rootNode.NodeString;
                        submap.WorkSpaceModel = currentMap.WorkSpaceModel;
                        submap.WorkSpaceIdentifier = currentMap.WorkSpaceIdentifier;
                        submap.FileType = MMMapType.Item;
                        submap.SourceNodeModel = node;
                        // Registers the new submap as a content map of the original node, which
                        // stays in the parent map.
                        nodeReposity.AddContentMapModel(submap, node);
                        //转移子节点
                        List<NodeModel> ToBeRemoveNodeList = new List<NodeModel>();
                        // The children are copied to a separate list first, so the loop does not
                        // enumerate a collection that the moves may change.
                        ToBeRemoveNodeList.AddRange(node.SubNodeModels);
                        foreach (var child in ToBeRemoveNodeList)
                        {
                            // Each child of the original node is re-attached under the new root.
                            nodeReposity.AddSubModel(child, null, false, rootNode);
                        }

                        //移动子操作

                        nodeReposity.ValidateChildModel(rootNode);

                        //取得内容图列表
                        List<MapModel> contentMapList = new List<MapModel>();
                        // Content maps are gathered from the view's child nodes.
                        // GetAllChildMapModels returns them for each child's model, so maps
                        // hanging anywhere below a child move along with it.
                        foreach (MindBaseNode n in _currentRightClickNode.ChildNodes)
                        {
                            contentMapList.AddRange(nodeReposity.GetAllChildMapModels(n.NodeModel));
                        }

                        // Each collected map is removed from the current map and added under the
                        // submap, in that order.
                        foreach (var map in contentMapList)
                        {
                            mapReposity.RemoveModel(map, false, node.MapModel);
                            mapReposity.AddSubModel(map, false, submap);
                        }


                        //保存
                        mapReposity.SaveData(submap);
                        // The submap's data and the current map are saved only after all moves, so
                        // both are stored in their final state.
                        mapReposity.SaveToDatabase(node.MapModel);


                        // The event fires inside the transaction and receives the finished submap.
                        if (MoveChildIntoSubmapEvent != null)
                        {
                            MoveChildIntoSubmapEvent(submap);
                        }

                        // Compares the current map with the snapshot taken before the transaction
                        // to update its modified state.
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(node?.MapModel, this.DatabaseType);
                    });
                }
            }
        }


        /// <summary>
        /// Item_Copy_Click
        /// </summary>
        public void Item_Copy_Click(object sender, EventArgs e)
        {
            // Copies the selection plus the right-clicked node, following the same union rule as
            // delete.
            TrackedMessage message = new TrackedMessage("用户事件-节点复制", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            List<MindBaseNode> toBeCopyNode = new List<MindBaseNode>();
            toBeCopyNode.AddRange(CurrentSelectedNodes);
            if (!toBeCopyNode.Contains(_currentRightClickNode))
            {
                toBeCopyNode.Add(_currentRightClickNode);
            }
            CopyNode(toBeCopyNode);

        }

        /// <summary>
        /// Item_Cut_Click
        /// </summary>
        public void Item_Cut_Click(object sender, EventArgs e)
        {
            // Cut uses the same union rule as copy and delete before handing the list to CutNode.
            TrackedMessage message = new TrackedMessage("用户事件-节点剪切", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            List<MindBaseNode> toBeCutNode = new List<MindBaseNode>();
            toBeCutNode.AddRange(CurrentSelectedNodes);
            if (!toBeCutNode.Contains(_currentRightClickNode))
            {
                toBeCutNode.Add(_currentRightClickNode);
            }
            CutNode(toBeCutNode);

        }

        /// <summary>
        /// Item_Paste_Click
        /// </summary>
        public void Item_Paste_Click(object sender, EventArgs e)
        {
            // The tracking message is published even when no node was right-clicked or the paste
            // is refused.
            TrackedMessage message = new TrackedMessage("用户事件-节点粘贴", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null)
            {
                // Label nodes never accept a paste, and the user is told why.
                if (_currentRightClickNode.NodeModel.NodeType == MMNodeType.Label)
                {
                    ShowWarning("无法粘贴至标注节点");
                    return;
                }
                    // When the paste board says the system clipboard is the valid source, pasting
                    // a clipboard image into the node is tried first. If that succeeds, the
                    // node-level paste is skipped.
                    if (PasteBoard.DefaultPasteBoard().VaildPasteType == Business.BusinessModel.Model.CurrentVaildPasteType.System)
                {
                    //尝试将剪贴板的图片粘贴到该节点
                    if (_currentRightClickNode.PasteSystemClipBoradImage())
                    {
                        return;
                    }
                }

                // Runs when there is no system-clipboard image or placing it failed; the
                // right-clicked node is the paste target.
                PasteNode(_currentRightClickNode);
            }
        }

        /// <summary>
        /// Item_GotoContentMap_Click
        /// </summary>
        protected void Item_GotoContentMap_Click(object sender, EventArgs e)
        {
            // The menu item's Tag carries the target MapModel; a missing or non-map Tag makes the
            // click do nothing apart from tracking.
            if (sender is MenuItem)
            {
                MenuItem item = sender as MenuItem;
                if (item.Tag != null && item.Tag is MapModel)
                {
                    MapModel mapmodel = item.Tag as MapModel;
                    if (GotoMap != null)
                    {
                        GotoMap(mapmodel);
                    }
                }
            }

            // The tracking message is published after the navigation attempt, whether or not a map
            // was found.
            TrackedMessage message = new TrackedMessage("用户事件-节点上跳转至子图", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        /// <summary>
        /// Item_AddContentMap_click
        /// </summary>
        private void Item_AddContentMap_click(object sender, EventArgs e)
        {
            // Without a right-clicked node, nothing happens and no tracking message is sent.
            if(_currentRightClickNode == null)
            {
                return;
            }
            if (sender is MenuItem)
            {
                MenuItem item = sender as MenuItem;
                // The map to attach comes from the clicked item's Tag; it must be a MapModel.
                if (item.Tag != null && item.Tag is MapModel)
                {
                    // Detaching the map from its old place and attaching it to the node run in one
                    // transaction.
                    DataInstanceManager.DataTransactionChangeAction(delegate ()
                    {
                        MapModel targetMap = item.Tag as MapModel;

                        NodeModel nodeModel = _currentRightClickNode.NodeModel;
                        MapRepository mapRepository = new MapRepository(DatabaseType);
                        NodeRepository nodeRespository = new NodeRepository(DatabaseType);
                        // A map that already has a parent is first detached from its source node
                        // and its old parent, and the old parent is saved before the map is
                        // attached here.
                        if (targetMap.ParentFileModel != null)
                        {
                            MapModel originalParentMap = targetMap.ParentFileModel;
                            if (targetMap.SourceNodeModel != null)
                            {
                                nodeRespository.RemoveContentMapModel(targetMap, targetMap.SourceNodeModel);
                            }
                            mapRepository.RemoveModel(targetMap, false, originalParentMap);
                            mapRepository.SaveToDatabase(originalParentMap);
                        }

                        var parentMap = nodeModel.MapModel;
                        // The map becomes a content map of the right-clicked node and a sub-model
                        // of the map that contains that node.
                        nodeRespository.AddContentMapModel(targetMap, nodeModel);
                        mapRepository.AddSubModel(targetMap, true, parentMap);

                        // The node recomputes its submap flag and re-renders, so the change shows
                        // at once.
                        _currentRightClickNode.CheckHasSubmap();
                        _currentRightClickNode.Render(true);

                        //try move to the next page
                        if (MoveFileNodeInto != null)
                        {
                            // MoveFileNodeInto receives the moved map, inside the transaction.
                            MoveFileNodeInto(targetMap);
                        }
                    }); 
                }
            }

            TrackedMessage message = new TrackedMessage("用户事件-节点上添加子图", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }


        /// <summary>
        /// Item_CreateImageNode_Click
        /// </summary>
        private void Item_CreateImageNode_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-创建图片节点", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            //弹出选择文件对话框
            Stream myStream;
            // The first filter entry lists jpg, png, jpeg and bmp; the second allows any file.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;|所有文件|*.*"
            };

            openFileDialog.RestoreDirectory = true;
            bool? dialogResult = openFileDialog.ShowDialog();
            // Cancelling the dialog ends the handler without creating a node.
            if (dialogResult.Value)
            {

                if ((myStream = openFileDialog.OpenFile()) != null)
                {
                    try
                    {
                        // The bitmap is loaded from the file name as a URI, not from the opened
                        // stream. A load failure or a failure in NewImageNode is shown with the
                        // full exception text.
                        System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage(new Uri(openFileDialog.FileName));
                        // The right-clicked node and the loaded bitmap are passed to NewImageNode,
                        // which creates the image node.
                        NewImageNode(_currentRightClickNode, img);
                    }
                    catch (Exception ex)
                    {

                        MessageBox.Show("抱歉，出现错误：\n" + ex.ToString(), "提示");
                    }
                    finally
                    {
                        // The stream from OpenFile is closed whether loading succeeded or failed.
                        myStream.Close();
                    }
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Item_ReSelectImage_Click
        /// </summary>
        private void Item_ReSelectImage_Click(object sender, EventArgs e)
        {
            // Replaces the picture of the right-clicked image node with a file the user picks; any
            // other node type is left unchanged.
            TrackedMessage message = new TrackedMessage("用户事件-图片节点重新选择图片", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            //弹出选择文件对话框
            Stream myStream;
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;|所有文件|*.*"
            };

            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog().Value)
            {

                if ((myStream = openFileDialog.OpenFile()) != null)
                {
                    try
                    {
                        System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage(new Uri(openFileDialog.FileName));
                        // The new image is applied only when a node was right-clicked and it is a
                        // MindImageNode.
                        if (img != null && _currentRightClickNode != null) 
                        {
                            if (_currentRightClickNode is MindImageNode)
                            {
                                var nodeModel = _currentRightClickNode.NodeModel;

                                // The snapshot is taken before ContentImage changes, so the
                                // file-modify check compares against the old picture.
                                NodeModel preNode = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(nodeModel);
                                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(nodeModel.MapModel, new List<NodeModel> { preNode });

                                MindImageNode imageNode = (_currentRightClickNode as MindImageNode);
                                // The picture is assigned before the transaction starts; the size,
                                // upload flag and save steps follow inside it.
                                imageNode.ContentImage = img;
                                DataInstanceManager.DataTransactionChangeAction(delegate ()
                                {
                                    // The stored image size is reset to 0 x 0, then
                                    // AdjustImageSize runs, the uploaded flag is cleared and the
                                    // image is saved, in that order.
                                    imageNode.NodeModel.ImageSize = new KeyValuePair<int, int>(0, 0);
                                    imageNode.AdjustImageSize();
                                    imageNode.NodeModel.NodeImageUploaded = false;
                                    imageNode.SaveImage();                                  
                                    imageNode.Render(true);
                                    //修改了图像节点，则需要重新设置布局
                                    renderMap(true);
                                    //文件编辑检测，检查文件变动
                                    MapModel mapModel = imageNode.NodeModel?.MapModel;
                                    // The file-modify check runs only when the node belongs to a
                                    // map.
                                    if (mapModel != null)
                                    {
                                        FileModifyCheckManager.GetInstance().CheckFileModifyState(mapModel, this.DatabaseType);
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from loading or applying the image are shown in a message box;
                        // the stream is still closed in finally.
                        MessageBox.Show("抱歉，出现错误：\n" + ex.ToString(), "提示");
                    }
                    finally
                    {
                        myStream.Close();
                    }
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Item_ReDownloadImage_Click
        /// </summary>
        private void Item_ReDownloadImage_Click(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-图片节点重新加载图片", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Only image nodes reload; for any other node the click only publishes the tracking
            // message.
            var imageNode = _currentRightClickNode as MindImageNode;
            if (imageNode != null)
            {
                // Reloads the image through LoadImageAsync with true as its argument.
                imageNode.LoadImageAsync(true);
            }
        }

        /// <summary>
        /// Item_ImageRotateRight
        /// </summary>
        public void Item_ImageRotateRight(object sender, EventArgs e)
        {
            // A positive 90 is the clockwise turn, as the tracking label says; the message is
            // published after the rotation.
            ImageTurn(90);

            TrackedMessage message = new TrackedMessage("用户事件-图片节点顺时针旋转90度", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        /// <summary>
        /// Item_ImageRotateLeft
        /// </summary>
        public void Item_ImageRotateLeft(object sender, EventArgs e)
        {
            // Negative 90 gives the anticlockwise turn through the same ImageTurn path.
            ImageTurn(-90);

            TrackedMessage message = new TrackedMessage("用户事件-图片节点逆时针旋转90度", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        /// <summary>
        /// 图片旋转
        /// </summary>
        /// <param name="Angle"></param>
        private void ImageTurn(int Angle)
        {
            // Rotation is skipped without a right-clicked node or when its model is not an Image
            // node.
            if (_currentRightClickNode == null)
            {
                return;
            }
            if (_currentRightClickNode.NodeModel.NodeType != MMNodeType.Image)
            {
                return;
            }

            DataInstanceManager.DataTransactionChangeAction(delegate ()
            {
                NodeModel node = _currentRightClickNode.NodeModel;
                // The pre-change snapshot is taken before any change, so the modify check at the
                // end can compare against it. It is registered only when the node belongs to a
                // map.
                NodeModel preNode = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(node);

                MindImageNode curNode = _currentRightClickNode as MindImageNode;
                MapModel mapModel = curNode.NodeModel?.MapModel;
                if (mapModel != null)
                {
                    FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(mapModel, new List<NodeModel> { preNode });
                }

                // Width and height are read before rotating, because the turn swaps them and the
                // old values are needed for the new size.
                BitmapSource image = curNode.ContentImage;
                double tempWidth = curNode.ContentRect.Width;
                double tempHeight = curNode.ContentRect.Height;

                curNode.ContentImage = curNode.RotateImage(image, Angle) as BitmapSource;
                // A quarter turn swaps the dimensions. Example: a 200 x 100 content rect stores
                // ImageSize (100, 200), with the fractional parts dropped by the int cast.
                curNode.NodeModel.ImageSize = new KeyValuePair<int, int>((int)tempHeight, (int)tempWidth);
                curNode.NodeModel.NodeImageUploaded = false;

                NodeRepository nodeReposity = new NodeRepository(this.DatabaseType);
                // The node model is saved to the database with the swapped size and the cleared
                // upload flag before the view is resized.
                nodeReposity.SaveToDatabase(curNode.NodeModel);

                // The node's total size is recomputed from the swapped content size, then the map
                // re-renders around the node and the rotated image is saved.
                curNode.Size = curNode.CalculateTotalSize(new Size(tempHeight, tempWidth));
                RenderWithFocusNode(curNode);
                curNode.SaveImage();

                // The modify check runs only when the node belongs to a map.
                if (mapModel != null)
                {
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(mapModel, this.DatabaseType);
                }
            });
        }

        /// <summary>
        /// Item_ImageInfo
        /// </summary>
        private void Item_ImageInfo(object sender, RoutedEventArgs e)
        {
            // The info panel reads from the instance returned by ShareInstance. Its fields are
            // filled only for image nodes; for other nodes they keep earlier values and the dialog
            // still opens.
            MindImageNode imgNode = _currentRightClickNode as MindImageNode;
            ImagePanel imagePanel = new ImagePanel();
            ImageInfoData imageInfo = ImageInfoData.ShareInstance();
            if (imgNode != null)
            {
                imageInfo.ImageID = imgNode.NodeModel.Identifier;
                // Width or height is NaN while no explicit size is set; the size text is then left
                // as it was. Otherwise it reads like "300 x 200".
                if (!double.IsNaN(imgNode.Width) && !double.IsNaN(imgNode.Height))
                {
                    imageInfo.ImageSize = imgNode.Width + " x " + imgNode.Height;
                }
                imageInfo.ImageUrl = imgNode.NodeModel.ContentImageUrl;
            }
            imagePanel.ShowDialog();
        }

        /// <summary>
        /// Item_InsertFormulaItem_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_InsertFormulaItem_Click(object sender, EventArgs e)
        {
            // Raises NodeFormulaInsert for the right-clicked node; the subscriber inserts the
            // formula.
            TrackedMessage message = new TrackedMessage("用户事件-插入公式", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null)
            {
                if (NodeFormulaInsert != null)
                {
                    NodeFormulaInsert(_currentRightClickNode);
                }
            }
        }

        /// <summary>
        /// Item_InsertLink_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_InsertLink_Click(object sender, EventArgs e)
        {
            // Works like the edit-mode Insert Link, but passes the right-clicked node rather than
            // the editing node to NodeLinkInsert.
            TrackedMessage message = new TrackedMessage("用户事件-插入链接", MessageType.UserEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null)
            {
                if (NodeLinkInsert != null)
                {
                    NodeLinkInsert(_currentRightClickNode);
                }
            }
        }

     


        private void Item_CreateParentNode_Click(object sender, EventArgs e)
        {
        }

    }
}
