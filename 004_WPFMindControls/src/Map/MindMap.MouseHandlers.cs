/*
 * Handles mouse input on the mind map view. Button presses run WPF hit tests whose callbacks work
 * out whether the pointer is on a node, an image adorner, a visual button or empty space. Those
 * callbacks set shared fields such as isLeftMouseCap, isResizing, preFoldNode,
 * _leftMouseDragWithoutNode and m_tempLinkInfo, and the left button-up handler reads them later.
 * On release, the handler ends resizes, runs MouseUpCallBack for the buttons under the pointer,
 * and on the local store commits a node drag through the undo manager inside a data transaction,
 * then follows a Ctrl-clicked link. The hover callback tracks the hovered node, sets cursors and
 * schedules tooltips with thread-pool timers that return to the UI thread through the Dispatcher.
 */
namespace WPFMindControls.Map {
    /// <summary>
    /// View of the mind map.
    /// </summary>
    public partial class MindMap : FormulaTextEditor.Controls.IKeyboardOwner {
        // Map MouseLeftButtonUp callback
        private void MindMap_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // _mapModelWhileMouseDown is recorded on press. If the map shown now is a different
            // one, the release does nothing. Every drag, resize, rubber-band and tip state is
            // cleared and capture released before returning, so a gesture begun on one map cannot
            // move, resize or select nodes on another.
            if (!(_mapModelWhileMouseDown == MapModel)) {
                // clear the state.
                m_isEditNodeHit = false;
                this.isLeftMouseCap = false;
                this.isResizing = false;
                this.DraggingNode = null;
                this.isDragging = false;
                this._leftMouseDragWithoutNode = false;
                this.isMultiSelecting = false;
                if (this._becomeChildTipHasShown) {
                    this.HideBecomeChildTip();
                }
                // The pointer position kept for hover tests goes back to the origin, the same
                // reset the normal release path does at its end.
                this.mouseMovePoint = new System.Windows.Point(0, 0);
                this.ReleaseMouseCapture();
                return; 
            };
            // m_isEditNodeHit is set when the press landed on the node being edited. The release
            // is then handed to that node's text editor, and the flag is cleared right after so a
            // later release is not forwarded again.
            if (m_isEditNodeHit && CurrentEditNode != null) {
                CurrentEditNode.TextEditor.OnMouseLeftButtonUp(e);
            }
            m_isEditNodeHit = false;
            // The multi-select flag follows the modifier state at release. The equality test is
            // true only for Ctrl alone, so Ctrl+Shift counts as not multi-selecting.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control) {
                this.isMultiSelecting = true;
            }
            else {
                this.isMultiSelecting = false;
            }
            this.isLeftMouseCap = false;
            this.isResizing = false;
            // Resizing, drag-and-drop moves and link opening only happen on maps of the local store.
            // Other database types only clear the flags above and run the hit test.
            bool be_desktop_version = DatabaseType == DAL.DatabaseType.Local;
            if (be_desktop_version) {
                // An image resize started from an adorner ends here. The adorner's Tag holds the
                // image node set by ClickAtAdornerArea, and the field is cleared so a later
                // release does not end the same resize twice.
                if (currentResizeAdnorer != null) {
                    WPFMindControls.Node.MindImageNode imageNode = currentResizeAdnorer.Tag as WPFMindControls.Node.MindImageNode;
                    imageNode.EndResize();
                    currentResizeAdnorer = null;
                }
                // An edge resize of a normal node is started by ClickAtNodeArea. It is ended once
                // and then forgotten.
                if (resizeNode != null) {
                    resizeNode.EndResize();
                    resizeNode = null;
                }
            }
            // The release point is taken relative to the sender. MouseUpCallBack then acts on
            // whatever visual button lies under it, such as fold, submap or new-node buttons.
            System.Windows.Point location = e.GetPosition(sender as System.Windows.IInputElement);
            this.RunHitTest(MouseUpCallBack, location);
            // The rubber-band rectangle created by ClickAtMapArea is removed on every release,
            // whatever the store type.
            if (selectionSquare != null) {
                RemoveVisual(selectionSquare);
                selectionSquare = null;
            }
            if (be_desktop_version) {
                // All drag commits and link handling below run as one change action of the data
                // instance manager.
                Business.BusinessModel.DataInstanceManager.DataTransactionChangeAction(delegate () {
                    // This ends a rubber-band selection begun on empty space. Multi-select is
                    // switched off here even if Ctrl set it above.
                    if (this._leftMouseDragWithoutNode) {
                        this._leftMouseDragWithoutNode = false;
                        this.isMultiSelecting = false;
                    }
                    // draggedNodeModel is captured before DraggingNode is cleared, because the
                    // file-modify checks inside the undo lambdas still need its map.
                    if (DraggingNode != null) {// there has a node dragging
                        Business.BusinessModel.NodeModel draggedNodeModel = DraggingNode.NodeModel;
                        if (tipShownNode != null) {// and drag to another node
                                                   // react to drag event
                            Business.BusinessModel.Model.NodeIndex oldNodeIndex = DraggingNode.GetNodeIndex();
                            Business.BusinessModel.NodeModel oldParentModel = DraggingNode.NodeModel.ParentNodeModel;
                            WPFMindControls.Node.MindBaseNode targetNode = this.DraggingNode;
                            Business.BusinessModel.NodeModel newParentModel = tipShownNode.NodeModel;
                            // The view's Folded state is synced from the model's HideSubNode
                            // before the node changes parent.
                            targetNode.Folded = targetNode.NodeModel.HideSubNode;
                            // The lambdas capture the local targetNode, not the field. Clearing
                            // DraggingNode here therefore does not affect later undo or redo.
                            this.DraggingNode = null;
                            MapModel.UndoMG.RunAndRegisterUndoAction(() => {
                                targetNode.ChangeParent(newParentModel, null);
                            }, () => {
                                targetNode.ChangeParent(oldParentModel, oldNodeIndex);
                            });
                            SelectNode(targetNode);
                        }
                        else {
                            // Without a drop target the drag is a reorder. index is the node's
                            // position now, and it is compared with _sourceNodeIndex, the position
                            // recorded when the drag began.
                            Business.BusinessModel.Model.NodeIndex index = DraggingNode.GetNodeIndex();
                            // if draggedNodeModel has subnode and is not unfolded, 
                            // this may delected in unfold progress, so do it first.
                            if (!DraggingNode.NodeModel.HideSubNode) {
                                DraggingNode.UnfoldSelf(false, false);
                            }
                            // targetNode is copied before the field is cleared so the closures
                            // below keep a reference to the moved node.
                            WPFMindControls.Node.MindBaseNode targetNode = this.DraggingNode;
                            this.DraggingNode = null;
                            // The second argument to EqualsTo is true when the node's parent is
                            // the root, because the root's parent is null. A node dropped back
                            // into its starting slot compares equal, registers no undo entry, and
                            // only re-renders and reselects.
                            if (index != null && !index.EqualsTo(_sourceNodeIndex, targetNode.ParentNode.ParentNode == null)) {
                                // The source index is copied into a local so undo restores this
                                // drag's start, even if _sourceNodeIndex is overwritten by a later
                                // drag.
                                Business.BusinessModel.Model.NodeIndex oldIndex = _sourceNodeIndex;
                                MapModel.UndoMG.RunAndRegisterUndoAction(() => {
                                    Business.BusinessModel.DataInstanceManager.DataTransactionChangeAction(delegate () {
                                        // Redo runs in its own transaction. It moves the node to
                                        // the new index under its current parent, saves the parent
                                        // so the order is persisted, re-renders from the root and
                                        // raises the high-priority file-modify check.
                                        targetNode.MoveToParentNode(targetNode.ParentNode, index, true);
                                        targetNode.ParentNode.SaveData();
                                        this.RenderWithFocusNode(RootNode); // resort the child nodes
                                        // The file-modify check is raised after the save, so that
                                        // a conflict with a newer copy of the map file is detected
                                        // with priority High.
                                        Business.FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(draggedNodeModel?.MapModel, DatabaseType, Business.Enum.ModifyPriority.High);
                                    }, null);
                                }, () => {
                                    Business.BusinessModel.DataInstanceManager.DataTransactionChangeAction(delegate () {
                                        // Undo mirrors redo with the original index. Both
                                        // directions therefore persist and re-render in the same
                                        // way.
                                        targetNode.MoveToParentNode(targetNode.ParentNode, oldIndex, true);
                                        targetNode.ParentNode.SaveData();
                                        this.RenderWithFocusNode(RootNode); // resort the child nodes
                                        Business.FileModifyCheck.FileModifyCheckManager.GetInstance().CheckFileModifyState(draggedNodeModel?.MapModel, DatabaseType, Business.Enum.ModifyPriority.High);
                                    }, null);
                                });
                            }
                            else {
                                // Even when nothing moved, the map is re-rendered so the dragged
                                // node's position is laid out again, and the node is selected.
                                this.RenderWithFocusNode(RootNode);
                                SelectNode(targetNode);
                            }
                        }
                    }
                    // The become-child tip shown during the drag is hidden once the drag is over,
                    // whether or not it was dropped on a target.
                    if (this._becomeChildTipHasShown) {
                        this.HideBecomeChildTip();
                    }
                    this.isDragging = false;
                    this.mouseMovePoint = new System.Windows.Point(0, 0);
                    this.ReleaseMouseCapture();
                    // Ctrl held at release follows the link found by the last hover test in
                    // m_tempLinkInfo. A node link id takes precedence over a URI.
                    if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) ||
                            System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)) {
                        if (m_tempLinkInfo != null) {
                            if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkNodeId)) {
                                // Editing is ended before NodeLinkGotoEvent is raised with the
                                // target node id.
                                this.EndEditNode(true);
                                NodeLinkGotoEvent?.Invoke(m_tempLinkInfo.LinkNodeId);
                            } else if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri)) {
                                // 打开链接
                                string handleLink = m_tempLinkInfo.LinkUri;
                                // isLost becomes true when TryGetWebLink rejects the link or the
                                // shell launch throws. In both cases IsLostCurrentLink is told,
                                // and editing is then ended.
                                bool isLost = false;
                                try {
                                    string target;
                                    // Only the absolute URI that TryGetWebLink returns is passed
                                    // to Process.Start, never the raw link text.
                                    if (TryGetWebLink(handleLink, out target)) {
                                        System.Diagnostics.Process.Start(target);
                                    } else {
                                        isLost = true;
                                    }
                                } catch (System.Exception exp) {
                                    // A failed launch is published as an error message through the
                                    // event aggregator instead of propagating out of the mouse
                                    // handler.
                                    isLost = true;
                                    Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("打开节点超链接时出错！",
                                                                                          Infrastucture.EventNames.MessageType.Error, exp, false);
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                                }
                                this.IsLostCurrentLink(isLost);
                                this.EndEditNode(true);
                            } else {
                                // Link info with neither a node id nor a URI is reported as lost
                                // and dropped. The cursor returns to the arrow and focus comes
                                // back to the map.
                                this.IsLostCurrentLink(true);
                                m_tempLinkInfo = null;
                                this.Cursor = System.Windows.Input.Cursors.Arrow;
                                this.Focus();
                            }
                        }
                    }
                }, null);
            }
        }

        // MouseRightButtonDown callback
        private void MindMap_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // The left release compares against this value, so a right press also marks which map
            // the next release belongs to.
            _mapModelWhileMouseDown = MapModel;
            // MapMouseDownEvent, on which the host ends the edit, is the left press's. On a right
            // press RightMouseClickCallback ends the edit itself, or opens the edit menu on the
            // node being edited.
            //点了地图，关上公式联想框
            ProgressAssociateTextEvent?.Invoke(CurrentEditNode, null, "");
            // The right-click node is cleared before the hit tests so a value from an earlier
            // click cannot leak into this one.
            _currentRightClickNode = null; // just to insure correct
            System.Windows.Point location = e.GetPosition(sender as System.Windows.IInputElement);
            this.rightClickPoint = location;
            this.m_isEditNodeHit = false;
            // clickPoint is shared with ClickAtMapArea, which uses it as the rubber band's
            // top-left corner.
            this.clickPoint = this.rightClickPoint;
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control) {
                this.isMultiSelecting = true;
            }
            else {
                this.isMultiSelecting = false;
            }
            // singleClickCallback selects what is under the pointer as a left press would,
            // including setting isLeftMouseCap and capturing the mouse. The next three lines undo
            // that capture and the empty-space drag flag so a right press never starts a drag,
            // resize or rubber band.
            this.RunHitTest(singleClickCallback, this.rightClickPoint);
            this.isLeftMouseCap = false;
            this.ReleaseMouseCapture();
            this._leftMouseDragWithoutNode = false;
            // if right button down on node, find it, but not as context menu
            this.RunHitTest(RightMouseClickCallback, location);
        }
        
        // MindMap MouseRightButtonUp  callcake
        private void MindMap_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A right release ends any right-button drag, releases capture, restores the arrow
            // cursor and resets the stored right-click point to the origin.
            this._rightMouseDrag = false;
            this.ReleaseMouseCapture();
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            this.rightClickPoint =new System.Windows.Point(0,0);
        }
        
        /// <summary>
        /// This handles DragToNodeEvent, which the hover callback raises while a node is dragged
        /// over another. Label nodes are never offered as new parents.
        /// </summary>
        private void MindMap_DragToNodeEvent(WPFMindControls.Node.MindBaseNode node) {
            // react to mouse move with left button down on node event
            // should be ignored when no node dragging
            if (DraggingNode != null && node.NodeModel.NodeType != Business.Enum.MMNodeType.Label) {
                this.ShowBecomeChildTip(node);
            }
        }
        // Callback when single click on map.
        private System.Windows.Media.HitTestResultBehavior singleClickCallback(System.Windows.Media.HitTestResult result) {
            // Both the selection and preFoldNode are reset on every press. A fold button therefore
            // acts on release only if this same press was on it.
            this.CurrentSelectedNode = null;
            preFoldNode = null;
            // Only the local store gets node selection, resizing, rubber banding and mouse
            // capture. Other stores only react to visual buttons.
            bool be_desktop_version = DatabaseType == DAL.DatabaseType.Local;
            System.Windows.DependencyObject hitObj = result.VisualHit;
            // Fold and formula buttons are handled for every store. Node, adorner and empty-space
            // clicks, along with the mouse capture that drives drags and resizes, are
            // local-store only.
            if(be_desktop_version && hitObj.GetType() != typeof(VisualButton) ){
                Node.MindBaseNode bn;
                if((bn = hitObj as WPFMindControls.Node.MindBaseNode)!= null){
                    ClickAtNodeArea(bn);
                }else if(hitObj.GetType() == typeof(VisualAdorner)){
                    VisualAdorner ve = hitObj as VisualAdorner;
                    ClickAtAdornerArea(ve);
                }else{ // not on node, adorner, btn
                    ClickAtMapArea();
                }
                // Capture is taken for every non-button hit on the local store, so moves and the
                // release keep reaching the map while a drag, resize or rubber band is in
                // progress.
                this.isLeftMouseCap = true;
                this.CaptureMouse();
            } else if(hitObj.GetType() == typeof(VisualButton)) {
                VisualButton visualBtn = hitObj as VisualButton;
                ClickAtVisualButtonArea(visualBtn);
            }
            // Stop ends the hit test at the topmost visual, so each press acts on one visual only.
            return System.Windows.Media.HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// A press on empty space deselects every selected node, starts a new empty selection list,
        /// raises MapLeftMouseDown and begins a rubber band.
        /// </summary>
        private void ClickAtMapArea() {
            foreach (WPFMindControls.Node.MindBaseNode n in CurrentSelectedNodes) {
                n.UnSelect();
            }
            CurrentSelectedNodes = new System.Collections.Generic.List<WPFMindControls.Node.MindBaseNode>();
            this.MapLeftMouseDown?.Invoke();
            // draw a square begin this new point, so that we can draw squares while move
            if (selectionSquare != null) {
                RemoveVisual(selectionSquare);
            }
            selectionSquare = new System.Windows.Media.DrawingVisual();
            AddVisual(selectionSquare, false);
            selectionSquareTopLeft = clickPoint;
            // While this flag is set, the hover callback returns at once. The left release clears
            // it.
            _leftMouseDragWithoutNode = true;
        }

        /// <summary>
        /// Pressing on the node already being edited keeps editing. Only m_isEditNodeHit is set,
        /// and the left release forwards to the editor.
        /// </summary>
        private void ClickAtNodeArea(WPFMindControls.Node.MindBaseNode node) {
            if (CurrentEditNode != null && node == CurrentEditNode) {
                this.m_isEditNodeHit = true;
                return; //continue edit
            }
            this.CurrentSelectedNode = node;
            RemoveVisual(node);
            AddVisual(node, true);
            // An image node's adorner is hidden before being shown again, because redrawing would
            // otherwise leave the old adorner visual in place.
            if(node is WPFMindControls.Node.MindImageNode){
                WPFMindControls.Node.MindImageNode imagenode = node as WPFMindControls.Node.MindImageNode;
                imagenode.HideAdorner(); // Adorner from old VisualAdorner will remain if redrawing,
                imagenode.ShowAdorner(); // so hide first.
            }
            // for ie movenode
            node?.OnClick();

            // judge node selected
            if (justfyNodeSelected(node)) {
                this.NodeSelectedChanged?.Invoke(this.CurrentSelectedNodes);
            }
            // if click on MindNormalNode edge, start resize.
            if (node is WPFMindControls.Node.MindNormalNode) {
                WPFMindControls.Node.MindNormalNode nn = node as WPFMindControls.Node.MindNormalNode;
                // The edge areas are in node-local coordinates, so the pointer is shifted by the
                // node's Location. Example: pointer (130, 50) with the node at (100, 40) is tested
                // as (30, 10).
                System.Windows.Point mouseAt = System.Windows.Input.Mouse.GetPosition(this);
                System.Windows.Vector v2 = mouseAt - node.Location;
                System.Windows.Point p2 = new System.Windows.Point( v2.X , v2.Y);
                bool isRight = false;
                if (nn.LeftEdgeArea.Contains(p2)) {
                    this.isResizing = true;
                    resizeNode = nn;
                } else if (nn.RightEdgeArea.Contains(p2)) {
                    isRight = true;
                    this.isResizing = true;
                    resizeNode = nn;
                }
                // StartResize receives the map-space pointer and whether the right edge was hit,
                // so a left-edge press passes false.
                if (resizeNode != null) {
                    resizeNode.StartResize(mouseAt, isRight);
                }
            }
        }

        /// <summary>
        /// A press on an adorner tagged with an image node starts an image resize. The adorner is
        /// stored so the left release can end it.
        /// </summary>
        private void ClickAtAdornerArea(VisualAdorner visualAdorner) {
            if (visualAdorner.Tag != null && visualAdorner.Tag is WPFMindControls.Node.MindImageNode) {
                WPFMindControls.Node.MindImageNode imagenode = visualAdorner.Tag as WPFMindControls.Node.MindImageNode;
                this.currentResizeAdnorer = visualAdorner;
                this.isResizing = true;
                imagenode.StartResize(System.Windows.Input.Mouse.GetPosition(this), visualAdorner);
                // Trigger Mouse Move to hide New Node Btn for drag inner edge jump issue.
                this.HideNewBtn();
            }
        }

        /// <summary>
        /// A fold button press only records the node, and the fold happens in MouseUpCallBack on
        /// release. A formula button inserts an empty LaTeX formula at position 0 into the edited
        /// node and sets m_isFormulaBtnHit.
        /// </summary>
        private void ClickAtVisualButtonArea(VisualButton visualBtn) {
            if (visualBtn.Tag != null) {
                object obj = visualBtn.Tag;
                if (obj is WPFMindControls.Node.MindBaseNode) {
                    WPFMindControls.Node.MindBaseNode neededNode = obj as WPFMindControls.Node.MindBaseNode;
                    if (visualBtn == neededNode.FoldedBtn) {
                        preFoldNode = neededNode;
                    }else if(visualBtn == neededNode.FormulaBtn) {
                        CurrentEditNode.InsertLatex("", 0, new FormulaCommons.Range());
                        m_isFormulaBtnHit = true;
                    }
                }
            }

        }
        /// <summary>
        /// On the local store, a double-click on the node being edited only sets m_isEditNodeHit,
        /// and on any other node it raises NodeDoubleClick. Both cases stop at the topmost visual.
        /// </summary>
        private System.Windows.Media.HitTestResultBehavior doubleClickCallback(System.Windows.Media.HitTestResult result) {
            bool be_desktop_version = DatabaseType == DAL.DatabaseType.Local;
            m_isEditNodeHit = false;
            if (be_desktop_version) {
                System.Windows.DependencyObject hitObj = result.VisualHit;
                if (hitObj is WPFMindControls.Node.MindBaseNode) {
                    WPFMindControls.Node.MindBaseNode bNode = hitObj as WPFMindControls.Node.MindBaseNode;
                    if(bNode == CurrentEditNode) {
                        m_isEditNodeHit = true;
                        return System.Windows.Media.HitTestResultBehavior.Stop;
                    }
                    this.NodeDoubleClick?.Invoke(bNode);
                }
                return System.Windows.Media.HitTestResultBehavior.Stop;
            }
            else {
                // Outside the local store, a double-click only shows a read-only warning, and only
                // to non-teachers.
                if (!IsTeacher)
                    ShowWarning("预览模式下无法编辑，请先下载或恢复当前文件到本地！");
                return System.Windows.Media.HitTestResultBehavior.Stop;
            }
        }
        // Callback when give up left button up on map.
        private System.Windows.Media.HitTestResultBehavior MouseUpCallBack(System.Windows.Media.HitTestResult result) {
            // Per-node buttons carry their node in Tag. The map-level new-node and new-label
            // buttons act on CurrentHoveredNode instead.
            System.Windows.DependencyObject visualHit = result.VisualHit;
            if (visualHit.GetType() == typeof(VisualButton)) {
                VisualButton visualBtn = visualHit as VisualButton;
                if (visualBtn.Tag != null) {
                    object obj = visualBtn.Tag;
                    if (obj is WPFMindControls.Node.MindBaseNode) {
                        WPFMindControls.Node.MindBaseNode neededNode = obj as WPFMindControls.Node.MindBaseNode;
                        if (visualBtn == neededNode.FoldedBtn) {
                            // prefolded node is not current, ignore fold
                            if (preFoldNode != null && preFoldNode == neededNode) {
                                // The fold button toggles. An unfolded node folds and a folded one
                                // unfolds, each after a debug user-event message and its mouse-up
                                // event.
                                if (!neededNode.Folded) {
                                    Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("用户事件-收起子节点",
                                                    Infrastucture.EventNames.MessageType.DEBUG, null);
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                                    this.NodeFoldMouseUp?.Invoke();
                                    neededNode.FoldSelf(true, true);
                                } else {
                                    Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("用户事件-展开子节点",
                                                    Infrastucture.EventNames.MessageType.DEBUG, null);
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                                    this.NodeUnFoldMouseUp?.Invoke();
                                    neededNode.UnfoldSelf(true, true);
                                }
                            }
                        } else if (visualBtn == neededNode.SubmapBtn) {
                            Business.BusinessModel.NodeModel nodeModel = neededNode.NodeModel;
                            // Submap jumps depend on the count. Zero content maps does nothing,
                            // exactly one navigates through GotoMap, and more opens a menu with
                            // one item per map, each tagged with its model for
                            // Item_GotoContentMap_Click.
                            if (nodeModel.ContentMapModels.Count != 0) {
                                if (nodeModel.ContentMapModels.Count == 1) {
                                    Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("用户事件-节点上跳转到子图",
                                                    Infrastucture.EventNames.MessageType.DEBUG, null);
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                                    Business.BusinessModel.MapModel contentMap = nodeModel.ContentMapModels[0];
                                    this.GotoMap?.Invoke(contentMap);
                                } else {
                                    System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
                                    menu.Style = null; // rm windows style
                                    foreach (Business.BusinessModel.MapModel contentMap in nodeModel.ContentMapModels) {
                                        System.Windows.Controls.MenuItem item = WPFMindControls.Data.WPFUtil.CreateMenuItem(contentMap.Name, new System.Windows.RoutedEventHandler(this.Item_GotoContentMap_Click));
                                        item.Style = null; // rm windows style
                                        item.Tag = contentMap;
                                        menu.Items.Add(item);
                                    }
                                    menu.IsOpen = true;
                                }
                            }
                        } else if(visualBtn == neededNode.GotoMainMapBtn) {
                            Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("用户事件-跳转至父图",
                                                    Infrastucture.EventNames.MessageType.DEBUG, null);
                            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                            // Jumping to the parent map needs the SourceNodeModel of the current
                            // map. Without one, a warning message is published and no event is
                            // raised.
                            if(neededNode.NodeModel.MapModel.SourceNodeModel != null) {
                                this.GotoMainMapEvent?.Invoke(neededNode.NodeModel.MapModel.SourceNodeModel);
                            } else {
                                message = new Infrastucture.EventNames.TrackedMessage("尝试跳转至父图失败，找不到关联的节点！",
                                                    Infrastucture.EventNames.MessageType.Warning, null);
                                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                            }
                        }
                    }
                } else if (visualBtn == this.newNodeVisualBtn) {
                    // The new-child button adds a text node under the hovered node, except for
                    // label nodes and when nothing is hovered.
                    WPFMindControls.Node.MindBaseNode current = this.CurrentHoveredNode;
                    // not allow to add child node to label node
                    if (current != null && current.NodeModel.NodeType != Business.Enum.MMNodeType.Label) {
                        Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("用户事件-新建子节点",
                                                    Infrastucture.EventNames.MessageType.DEBUG, null);
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                        this.NewTextNode(current); 
                    }
                } else if (visualBtn == this.newLabelVisualBtn) {
                    WPFMindControls.Node.MindBaseNode current = this.CurrentHoveredNode;
                    // The hovered node is stored as the right-click node before the menu is built,
                    // and the menu is laid out as create items, separator, submap items,
                    // separator, then expand and collapse.
                    this._currentRightClickNode = current;
                    System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
                    System.Windows.Controls.MenuItem item1 = WPFMindControls.Data.WPFUtil.CreateMenuItem("新建标注节点", new System.Windows.RoutedEventHandler(Item_CreateLabelNode_Click));
                    item1.InputGestureText = "Shift+Tab";
                    System.Windows.Controls.MenuItem item2 = WPFMindControls.Data.WPFUtil.CreateMenuItem("本地创建图片节点", new System.Windows.RoutedEventHandler(Item_CreateImageNode_Click));
                    System.Windows.Controls.MenuItem item3 = WPFMindControls.Data.WPFUtil.CreateMenuItem("摄像头拍照创建图片节点", new System.Windows.RoutedEventHandler(Item_Photograph_Click));
                    System.Windows.Controls.MenuItem item4 = WPFMindControls.Data.WPFUtil.CreateMenuItem("手机拍照创建图片节点", new System.Windows.RoutedEventHandler(this.Phone_Photograph_Click));
                    System.Windows.Controls.MenuItem item6 = WPFMindControls.Data.WPFUtil.CreateMenuItem("展开所有子节点", new System.Windows.RoutedEventHandler(Item_ExpandSubNodesRecursively_Click));
                    System.Windows.Controls.MenuItem item7 = WPFMindControls.Data.WPFUtil.CreateMenuItem("收起所有子节点", new System.Windows.RoutedEventHandler(Item_CollapseAllNodesRecursively_Click));
                    menu.Items.Add(item1);
                    menu.Items.Add(item2);
                    menu.Items.Add(item3);
                    menu.Items.Add(item4);
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    System.Windows.Controls.MenuItem item8 = WPFMindControls.Data.WPFUtil.CreateMenuItem("创建子图", new System.Windows.RoutedEventHandler(Item_CreateChildMap_Click));
                    System.Windows.Controls.MenuItem item9 = WPFMindControls.Data.WPFUtil.CreateMenuItem("将子节点迁移到子图", new System.Windows.RoutedEventHandler(Item_MoveAllChildsToChildMap_Click));
                    System.Windows.Controls.MenuItem item10 = new System.Windows.Controls.MenuItem();
                    item10.Header = "添加子图";
                    // 这样childs里面就不包含原来就存在的子图, 暂时没问题, 因为添加子图菜单中不会出现已有子图
                    try {
                        // Items are switched off by rule. A node with no children cannot move
                        // children to a child map. An image node gets all three submap items
                        // disabled whatever its children.
                        if (current.ChildNodes.Count == 0) {
                            item9.IsEnabled = false;
                        }
                        if (current.NodeModel.NodeType == Business.Enum.MMNodeType.Image) {
                            item8.IsEnabled = false;
                            item9.IsEnabled = false;
                            item10.IsEnabled = false;
                        }
                        Business.BusinessModel.MapModel rootMap = current.NodeModel.MapModel.WorkSpaceModel.rootFileModel;
                        // Candidate content maps are searched from the workspace root map. Each
                        // becomes a submenu item under the add-submap entry, tagged with its
                        // model.
                        System.Collections.Generic.List<Business.BusinessModel.MapModel> modelList = new Business.BusinessModel.Repository.MapRepository(this.DatabaseType).SearchFitContentMapForNodeModel(current.NodeModel, rootMap);
                        if (modelList != null && modelList.Count > 0) {
                            foreach (Business.BusinessModel.MapModel contentModel in modelList) {
                                System.Windows.Controls.MenuItem item = WPFMindControls.Data.WPFUtil.CreateMenuItem(contentModel.Name, new System.Windows.RoutedEventHandler(Item_AddContentMap_click));
                                item.Tag = contentModel;
                                item10.Items.Add(item);
                            }
                        } else if (modelList.Count == 0) {
                            item10.IsEnabled = false;
                        }
                    } catch (System.Exception exp) {
                        Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage(this.GetType().FullName,
                                                    Infrastucture.EventNames.MessageType.Error, exp);
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                    }
                    menu.Items.Add(item8);
                    menu.Items.Add(item9);
                    menu.Items.Add(item10);
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    menu.Items.Add(item6);
                    menu.Items.Add(item7);
                    // The menu becomes the map's ContextMenu and is opened on the map only when it
                    // is not already open.
                    this.ContextMenu = menu;
                    if (!this.ContextMenu.IsOpen) {
                        this.ContextMenu.PlacementTarget = this;
                        this.ContextMenu.IsOpen = true;
                    }
                }
            }
            return System.Windows.Media.HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// mouse enter needed regions callback, action do here
        /// </summary>
        /// <param name="result">HitTestResult relative to the command</param>
        public System.Windows.Media.HitTestResultBehavior mouseEnterOrLeaveCallback(
                                System.Windows.Media.HitTestResult result) {
            //如果没有超链接, 则需要进行初始化, 否则shift + Tab创建新节点会出现问题
            m_tempLinkInfo = null;
            System.Windows.DependencyObject visualHit = result.VisualHit;
            // During a rubber band, hover, cursor and tip updates are all skipped.
            if (_leftMouseDragWithoutNode) {
                return System.Windows.Media.HitTestResultBehavior.Stop;
            }
            // While dragging, hovering another node raises DragToNodeEvent, and leaving nodes
            // hides the become-child tip.
            if (this.isDragging) {
                // deal with drag event show up
                if (visualHit is WPFMindControls.Node.MindBaseNode) {//sometime encounter with not children or null Error
                    // judge weather drag to self
                    if (visualHit.Equals(DraggingNode)) {
                        // Hovering the dragged node itself returns Continue, so the hit test goes
                        // on to visuals beneath it and a node under the dragged one can become the
                        // target.
                        return System.Windows.Media.HitTestResultBehavior.Continue;
                    }
                    WPFMindControls.Node.MindBaseNode dragToNode = visualHit as WPFMindControls.Node.MindBaseNode;
                    DragToNodeEvent?.Invoke(dragToNode);
                }else {
                    if (this._becomeChildTipHasShown) {
                        this.HideBecomeChildTip();
                    }
                }
                return System.Windows.Media.HitTestResultBehavior.Stop;
            }
            // coverOldHover stays true while the pointer is still inside the hovered node's
            // rectangle. This keeps the hover when a different visual, such as a button, is
            // topmost.
            bool coverOldHover = false;
            if (this.CurrentHoveredNode != null) { // has hover
                System.Windows.Rect nodeBox = this.CurrentHoveredNode.GetInterfaceRect();
                System.Windows.Point mouseAtNow = System.Windows.Input.Mouse.GetPosition(this);
                if (nodeBox.Contains(mouseAtNow)) {
                    coverOldHover = true;
                }
            }
            if (!coverOldHover) {
                if (visualHit is WPFMindControls.Node.MindBaseNode) {
                    WPFMindControls.Node.MindBaseNode neededNode = visualHit as WPFMindControls.Node.MindBaseNode;
                    // change hover
                    if (this.CurrentHoveredNode != neededNode) {
                        coverOldHover = true;
                        // un hover node
                        if (this.CurrentHoveredNode != null) {
                            this.CurrentHoveredNode.UnHover();
                        }
                        // hover new node
                        this.CurrentHoveredNode = neededNode;
                        this.CurrentHoveredNode.Hover();
                        this.configNewBtnState();
                    }
                }
            }
            if (coverOldHover) {
                // set cursor
                if (this.CurrentHoveredNode is WPFMindControls.Node.MindNormalNode) {
                    // get node at screen pos
                    WPFMindControls.Node.MindNormalNode nn = this.CurrentHoveredNode as WPFMindControls.Node.MindNormalNode;
                    // This uses the same node-local edge test as ClickAtNodeArea, here with the
                    // last move point. It shows a west-east resize cursor over either edge.
                    System.Windows.Vector v2 = this.mouseMovePoint - nn.Location;
                    System.Windows.Point p2 = new System.Windows.Point(v2.X, v2.Y);
                    System.Windows.Rect testrect = nn.LeftEdgeArea;
                    if (testrect.Contains(p2) || (testrect = nn.RightEdgeArea).Contains(p2)) {
                        // resize cursor
                        this.Cursor = System.Windows.Input.Cursors.SizeWE;
                    } else {
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        // The node's text editor reports any link under the pointer, and that
                        // result becomes the current link info.
                        var linkInfo = nn.TextEditor.OnMouseMoveWithoutPress(System.Windows.Input.Mouse.GetPosition(this));
                        if (linkInfo != null) {
                            m_tempLinkInfo = linkInfo;
                            // 延迟显示超链接提示
                            if (!ContainVisual(this.toolTipBtn)) {
                                string containsText = null;
                                if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkPath)) {
                                    containsText = m_tempLinkInfo.LinkPath;
                                } else if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri)) {
                                    containsText = m_tempLinkInfo.LinkUri;
                                }
                                if (!string.IsNullOrEmpty(containsText) && !ContainVisual(this.toolTipBtn)) {
                                    FormulaCommons.LinkInfo pLinkInfo = m_tempLinkInfo;
                                    // Each newly found link restarts a single 500 ms one-shot
                                    // timer after disposing the previous one. The link tip
                                    // therefore appears only once the pointer rests.
                                    if(showTimer != null) {
                                        showTimer.Dispose();
                                        showTimer = null;
                                    }
                                    showTimer = new System.Threading.Timer(ToggleShowTip, pLinkInfo, 500, System.Threading.Timeout.Infinite);
                                }
                            }
                        }
                        // The hand cursor shows only while Ctrl is held over a link, matching the
                        // condition the left release uses to follow it.
                        if ((System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) ||
                            System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)) &&
                            m_tempLinkInfo != null) {
                            this.Cursor = System.Windows.Input.Cursors.Hand;
                        }
                    }
                }
            } else {
                // When the pointer is neither over the old hovered node nor on a new one, the
                // hover is cleared and the new-node buttons are updated.
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                if (this.CurrentHoveredNode != null) {
                    this.CurrentHoveredNode.UnHover();
                    this.CurrentHoveredNode = null;
                    this.configNewBtnState();
                }
            }

            // Over an image adorner, the image node picks the cursor for that adorner.
            if (visualHit is VisualAdorner) {
                VisualAdorner va = visualHit as VisualAdorner;
                if (va.Tag != null && va.Tag is WPFMindControls.Node.MindImageNode) {
                    (va.Tag as WPFMindControls.Node.MindImageNode).ChangeCursor(va);
                }
            }
            System.Windows.Rect newLabelVisualBtnRect = new System.Windows.Rect(this.newLabelVisualBtn.Location, this.newLabelVisualBtn.Size);
            System.Windows.Rect newNodeVisualBtnRect = new System.Windows.Rect(this.newNodeVisualBtn.Location, this.newNodeVisualBtn.Size);
            // The label button is shown only together with the new-node button. A tip appears only
            // when none is showing, and a one-shot timer hides it after 5000 ms.
            if (ContainVisual(this.newLabelVisualBtn)) { // two button shown
                // judge if mouse enter, not mean state change
                if (newLabelVisualBtnRect.Contains(this.mouseMovePoint)) {
                    // tip
                    if (!ContainVisual(this.toolTipBtn)) {
                        this.CreateToolTip("更多选项...", 72);
                        this.hideTimer = new System.Threading.Timer(this.ToggleHideTip, null, 5000, System.Threading.Timeout.Infinite);
                    }
                } else if (newNodeVisualBtnRect.Contains(this.mouseMovePoint)) {
                    // tip
                    if (!ContainVisual(this.toolTipBtn)) {
                        this.CreateToolTip("新建子节点(Enter)", 114);
                        this.hideTimer = new System.Threading.Timer(this.ToggleHideTip, null, 5000, System.Threading.Timeout.Infinite);
                    }

                }
            }
            // The tip is hidden when the pointer is off both buttons and no link was found. A link
            // tip therefore survives while the pointer stays on its link.
            if ( !newLabelVisualBtnRect.Contains(this.mouseMovePoint) && 
                 !newNodeVisualBtnRect.Contains(this.mouseMovePoint) && 
                 m_tempLinkInfo == null) {
                this.HideTipBtn();
            }
            return System.Windows.Media.HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// Timer callbacks run on a thread-pool thread, and Dispatcher.Invoke moves the work to the
        /// UI thread that owns the visuals.
        /// </summary>
        private void ToggleHideTip(object state) {
            this.Dispatcher.Invoke(() => {
                this.HideTipBtn();
            });
        }

        // Only absolute web and mail links are handed to the shell.
        private static bool TryGetWebLink(string link, out string target) {
            // Relative paths and schemes such as file are rejected. An accepted link returns the
            // parsed AbsoluteUri instead of the raw text.
            target = null;
            System.Uri uri;
            if (!System.Uri.TryCreate(link, System.UriKind.Absolute, out uri)) {
                return false;
            }
            if (uri.Scheme != System.Uri.UriSchemeHttp &&
                uri.Scheme != System.Uri.UriSchemeHttps &&
                uri.Scheme != System.Uri.UriSchemeMailto) {
                return false;
            }
            target = uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// After the delay, the tip is shown only if the same link info object is still current,
        /// checked by reference, and a node is still hovered. Otherwise the show timer is disposed.
        /// </summary>
        private void ToggleShowTip(object state) {
            this.Dispatcher.Invoke(() => {
                // 防止节点只经过但还没有停留在之上时提示框踪影门
                if (CurrentHoveredNode != null && m_tempLinkInfo != null && m_tempLinkInfo == state) {
                    // 提示框显示效果
                    string styleText = "按住Ctrl并单击来访问链接";
                    string containsText = null;
                    if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkPath)) {
                        containsText = m_tempLinkInfo.LinkPath;
                    } else if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri)) {
                        containsText = m_tempLinkInfo.LinkUri;
                    }
                    if (!string.IsNullOrEmpty(containsText) && !ContainVisual(this.toolTipBtn)) {
                        // The link tip is placed 40 units above the hovered node's location, and
                        // like the button tips it is hidden by a 5000 ms one-shot timer.
                        this.CreateToolTip(containsText, styleText, 180, new System.Windows.Point(this.CurrentHoveredNode.Location.X, this.CurrentHoveredNode.Location.Y - 40));
                        this.hideTimer = new System.Threading.Timer(this.ToggleHideTip, null, 5000, System.Threading.Timeout.Infinite);
                    }
                } else {
                    if(showTimer != null) {
                        showTimer.Dispose();
                        showTimer = null;
                    }
                }
            });
        }
    }
}
