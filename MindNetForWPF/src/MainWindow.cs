/*
 * The main window: the menu, the map tree and the map control in a ScrollViewer. It handles the
 * events the map control raises for its host, and its menu starts the jobs nothing else starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.Export;
using Business.BusinessModel.Extension;
using Business.ICloud;
using Business.JsonData;
using Business.LinkNode;
using Business.BusinessModel.Sync;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using MindMath.Data;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetCommon.Helper;
using MindNetForWPF.Stubs;
using Newtonsoft.Json;
using WPFMindControls.Data;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace MindNetForWPF
{
    public class MainWindow : Window
    {
        private readonly MindMap mindMap = new MindMap();
        private readonly ScrollViewer scrollViewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly SkinInfo skin = new SkinInfo
        {
            backColor = Colors.White,
            rootNodeBackColor = Color.FromRgb(0x3A, 0x6E, 0xA5), rootNodeBorderColor = Color.FromRgb(0x3A, 0x6E, 0xA5), rootNodeTextColor = Colors.White,
            mainNodeBackColor = Color.FromRgb(0xDD, 0xEB, 0xF7), mainNodeBorderColor = Color.FromRgb(0x3A, 0x6E, 0xA5), mainNodeTextColor = Colors.Black,
            normalNodeBackColor = Colors.White, normalNodeBorderColor = Color.FromRgb(0x99, 0x99, 0x99), normalNodeTextColor = Colors.Black,
            lineColor = Color.FromRgb(0x66, 0x66, 0x66)
        };
        private readonly MapTreeMgr treeMgr = new MapTreeMgr(new System.Windows.Forms.TreeView { Width = 220 });
        private readonly WindowsFormsHost treeHost = new WindowsFormsHost { Width = 220 };
        private readonly MenuItem undoItem, redoItem;
        private readonly FormulaAssociateList associateList;

        private List<WorkSpaceModel> WorkSpaces => DataInstanceManager.GetInstance().WorkSpaceModels;

        public MainWindow()
        {
            Title = "MindNet";
            Width = 1280;
            Height = 800;
            scrollViewer.Content = mindMap;
            mindMap.ScrollView = scrollViewer;
            treeHost.Child = treeMgr.TargetTreeView;
            treeMgr.TargetTreeView.AfterSelect += (s, e) =>
            {
                var map = treeMgr.GetMapModel(e.Node);
                if (map != null && map.FileType == MMMapType.Item)
                {
                    ShowMap(map);
                }
            };
            associateList = new FormulaAssociateList(mindMap);

            var menu = new Menu();
            menu.Items.Add(NewMenu("文件",
                NewItem("打开 .mindnet 文件…", OpenFile),
                NewItem("导出图片…", ExportImages),
                NewItem("打印…", Print)));
            menu.Items.Add(NewMenu("编辑",
                undoItem = NewItem("撤销", () => mindMap.Undo()),
                redoItem = NewItem("重做", () => mindMap.Redo())));
            menu.Items.Add(NewMenu("格式",
                NewItem("字体…", SetFont),
                NewItem("字号…", SetFontSize),
                NewItem("文字颜色…", () => SetColor((node, brush) => node.SetTextColorWithUndo(brush))),
                NewItem("背景颜色…", () => SetColor((node, brush) => node.SetBackColorWithUndo(brush))),
                NewItem("边框颜色…", () => SetColor((node, brush) => node.SetBorderColorWithUndo(brush))),
                NewMenu("对齐",
                    NewItem("左对齐", () => SelectedNodes().ForEach(n => n.SetAlignmentWithUndo(TextAlignment.Left))),
                    NewItem("居中", () => SelectedNodes().ForEach(n => n.SetAlignmentWithUndo(TextAlignment.Center))),
                    NewItem("右对齐", () => SelectedNodes().ForEach(n => n.SetAlignmentWithUndo(TextAlignment.Right)))),
                NewItem("清除格式", () => mindMap.ClearAllCustomAppearance())));
            menu.Items.Add(NewMenu("布局",
                NewItem("单向导图", () => SetLayout(PageLayoutType.VertiLayout)),
                NewItem("横向脑图", () => SetLayout(PageLayoutType.HoriLayout)),
                NewItem("经典脑图", () => SetLayout(PageLayoutType.Classical))));
            menu.Items.Add(NewMenu("账户",
                NewItem("登录…", () =>
                {
                    // The open edit is saved as the account before.
                    mindMap.EndEditNode();
                    if (new LogInWindow().ShowDialog() == true)
                    {
                        Reload();
                    }
                }),
                NewItem("注销", LogOut),
                NewItem("修改密码…", ChangePassword)));
            menu.Items.Add(NewMenu("云端",
                NewItem("云端项目…", CloudProjects),
                NewItem("上传修改", Upload)));
            menu.Items.Add(NewMenu("帮助",
                NewItem("检查更新", CheckVersion),
                NewItem("意见反馈…", FeedBack)));

            var dock = new DockPanel();
            DockPanel.SetDock(menu, Dock.Top);
            DockPanel.SetDock(treeHost, Dock.Left);
            dock.Children.Add(menu);
            dock.Children.Add(treeHost);
            dock.Children.Add(scrollViewer);
            Content = dock;

            HandleMapEvents();
            treeMgr.Load(WorkSpaces);
            Loaded += (s, e) => ShowMap(WorkSpaces.First().GetLastShowMapModel());
        }

        /// <summary>
        /// 登录、注销后如启动时一样从当前账户的本地库重新载入：先取消图片加载，等排队的写入存入原账户的库
        /// </summary>
        private void Reload()
        {
            ImageLoader.GetInstance().CancelAllTasks();
            // Queued after the writes, it holds the queue while the store changes.
            ORMDataManager.GetInstance().RunTask(null, () => Dispatcher.Invoke(() =>
            {
                App.LoadStore();
                treeMgr.Load(WorkSpaces);
                ShowMap(WorkSpaces.First().GetLastShowMapModel());
            }));
        }

        private static MenuItem NewMenu(string header, params MenuItem[] items)
        {
            var menu = new MenuItem { Header = header };
            foreach (var item in items)
            {
                menu.Items.Add(item);
            }
            return menu;
        }

        private static MenuItem NewItem(string header, Action click)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => click();
            return item;
        }

        #region 地图控件的事件
        private void HandleMapEvents()
        {
            mindMap.WarningInfoShow += info => MessageBox.Show(info, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            mindMap.ErrorInfoShow += info => MessageBox.Show(info, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            mindMap.NoticeInfoShow += info => MessageBox.Show(info, "提示");
            mindMap.DeleTipShow += () => MessageBox.Show("确定删除所选节点？", "删除", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // The map raises these in its mouse handlers, so the switch runs after them.
            mindMap.GotoMap += map => Dispatcher.BeginInvoke(new Action(() => ShowMap(map)));
            mindMap.GotoMainMapEvent += sourceNode => Dispatcher.BeginInvoke(new Action(() => GotoNode(sourceNode)));
            mindMap.NodeLinkGotoEvent += nodeId => Dispatcher.BeginInvoke(new Action(() => GotoNode(nodeId)));
            mindMap.NewSubmapEvent += NewSubmap;
            // This is raised inside the move's transaction, so the map is shown again after it.
            mindMap.MoveChildIntoSubmapEvent += submap => Dispatcher.BeginInvoke(new Action(() =>
            {
                treeMgr.Load(WorkSpaces);
                ShowMap(mindMap.MapModel);
            }));
            mindMap.MoveFileNodeInto += map => treeMgr.Load(WorkSpaces);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MapNameChangedEvent>().Subscribe(treeMgr.UpdateNodeText);
            mindMap.NodeLinkInsert += node => EditLink(node, false);
            mindMap.NodeLinkEdit += node => EditLink(node, true);
            mindMap.NodeFormulaInsert += InsertFormula;
            mindMap.UploadImageEvent += UploadImage;
            mindMap.ReFetchImageEvent += ReFetchImages;
            // Raised in the press's hit test: the edit starts after the press, whose MapMouseDownEvent ends the open edit.
            mindMap.NodeDoubleClick += node => Dispatcher.BeginInvoke(new Action(() => (node as MindNormalNode)?.StartEdting()));
            // Raised on a left press outside the node being edited.
            mindMap.MapMouseDownEvent += () => mindMap.EndEditNode();
            // The ScrollViewer takes the keyboard focus on a press; the map takes it back, so that typing, the IME and the keys reach it.
            scrollViewer.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) => mindMap.SetFocus()), true);
            scrollViewer.PreviewKeyDown += MapKeyDown;
            mindMap.RefreshUndoBtnState += RefreshUndoItems;
            mindMap.RenderFinished += RefreshUndoItems;
            mindMap.ProgressAssociateTextEvent += associateList.Progress;
            mindMap.SendEventToAssociateFormEvent += associateList.SendKey;
        }

        /// <summary>
        /// 没有节点在编辑时，地图提示与节点菜单上写的按键作用于选中的节点（菜单的Item_*_Click还带上次右击的节点，这里不用）
        /// </summary>
        private void MapKeyDown(object sender, KeyEventArgs e)
        {
            var nodes = mindMap.CurrentSelectedNodes.ToList();
            var node = nodes.LastOrDefault();
            if (mindMap.CurrentEditNode != null || node == null)
            {
                return;
            }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && node.NodeModel.NodeType != MMNodeType.Label)
            {
                mindMap.NewTextNode(node);
            }
            else if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                mindMap.NewTextNode(node, true);
            }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                mindMap.DeleteNode(nodes);
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                mindMap.CopyNode(nodes);
            }
            else if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
            {
                mindMap.CutNode(nodes);
            }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                mindMap.PasteNode(node);
            }
            else
            {
                return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// 显示导图：检查并修复节点链接，记为工作区最后显示的导图
        /// </summary>
        private async Task ShowMap(MapModel map)
        {
            if (map == null)
            {
                return;
            }
            try
            {
                LinkNodeManager.GetInstance().ValiateAndRepairNodeLinkForMap(map);
                await mindMap.LoadData(map, skin, DatabaseType.Local);
            }
            catch (Exception e)
            {
                // The callers drop the task: the failure is published, which shows and logs it.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(new TrackedMessage("导图载入失败：" + map.Name, MessageType.Exception, e));
                return;
            }
            Title = "MindNet - " + map.Name;
            RefreshUndoItems();
            var workSpace = map.WorkSpaceModel;
            if (workSpace != null && workSpace.lastOpenFileID != map.Identifier)
            {
                workSpace.lastOpenFileID = map.Identifier;
                DataInstanceManager.DataTransactionChangeAction(() => new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(new List<WorkSpaceModel> { workSpace }));
            }
        }

        private void GotoNode(string nodeId)
        {
            var target = WorkSpaces.SelectMany(w => w.GetAllMaps()).SelectMany(m => m.GetNodeModels()).FirstOrDefault(n => n.Identifier == nodeId);
            if (target == null)
            {
                MessageBox.Show("链接的节点已不存在");
                return;
            }
            GotoNode(target);
        }

        private async void GotoNode(NodeModel target)
        {
            if (mindMap.MapModel != target.MapModel)
            {
                await ShowMap(target.MapModel);
            }
            var node = mindMap.RootNode?.GetNodeByModel(target);
            if (node != null)
            {
                mindMap.SelectNode(node);
                mindMap.ScrollNodeToVisibleRect(node, true);
            }
        }

        /// <summary>
        /// 在节点上新建子图：根节点与节点同文字
        /// </summary>
        private void NewSubmap(NodeModel nodeModel)
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                var submap = App.NewMap(nodeModel.NodeString, nodeModel.MapModel);
                new NodeRepository(DatabaseType.Local).AddContentMapModel(submap, nodeModel);
                new MapRepository(DatabaseType.Local).SaveData(submap);
            });
            var node = mindMap.RootNode.GetNodeByModel(nodeModel);
            node?.CheckHasSubmap();
            node?.Render(true);
            treeMgr.Load(WorkSpaces);
        }

        /// <summary>
        /// 插入或编辑链接：网址，或按文字找到的工作区节点
        /// </summary>
        private void EditLink(MindBaseNode baseNode, bool edit)
        {
            var node = baseNode as MindNormalNode;
            if (node == null)
            {
                return;
            }
            var links = LinkNodeManager.GetInstance();
            string text = "";
            // Editing starts from the node's link: its address, or the text of the node it links to.
            var current = edit ? node.TextEditor.GetInsertLink().FirstOrDefault() : null;
            if (current != null)
            {
                text = !string.IsNullOrEmpty(current.LinkUri) ? current.LinkUri
                    : WorkSpaces.SelectMany(w => w.GetAllMaps()).SelectMany(m => m.GetNodeModels()).FirstOrDefault(n => n.Identifier == current.LinkNodeId)?.NodeString ?? "";
            }
            object choice;
            if (!Dialogs.Ask(edit ? "编辑链接：网址或节点文字" : "插入链接：网址或节点文字", ref text,
                t => links.CheckTargetStringIsUri(t) ? null : links.SearchNodeTextMatchedNodes(t, node.NodeModel), out choice, "BriefLinkPath"))
            {
                return;
            }
            var range = new Business.Model.Range(0, 0);
            LinkModel link;
            if (links.CheckTargetStringIsUri(text))
            {
                // The map opens http, https and mailto links, so an address with no scheme (www.…) is stored with http://.
                link = links.GenerateNodeLinkForUrl(range, text, text.StartsWith("www.") ? "http://" + text : text);
            }
            else if (choice is LinkAssociateModel target)
            {
                link = links.GenerateNodeLinkForSourceNode(range, target.NodeModel.NodeString, target.NodeModel);
            }
            else
            {
                return;
            }
            // A node not in editing gets the link on its whole text.
            InEdit(node, () =>
            {
                if (edit)
                {
                    node.TextEditor.LinkEdit(link);
                }
                else
                {
                    node.TextEditor.LinkBind(link);
                }
            });
        }

        private void InsertFormula(MindBaseNode baseNode)
        {
            var node = baseNode as MindNormalNode;
            string latex = "";
            if (node == null || !Dialogs.Ask("插入公式（LaTeX）", ref latex) || latex.Length == 0)
            {
                return;
            }
            InEdit(node, () => node.TextEditor.InsertFormulaWithUndo(new LatexInfo { Latex = latex }));
        }

        /// <summary>
        /// 在节点的编辑器上改动：不在编辑中的节点为此开始编辑（全选文字），改完结束编辑，存下文字
        /// </summary>
        private void InEdit(MindNormalNode node, Action change)
        {
            bool editing = node.IsEditing;
            if (!editing)
            {
                node.StartEdting();
            }
            change();
            if (!editing)
            {
                mindMap.EndEditNode();
            }
        }

        private void UploadImage(NodeModel nodeModel)
        {
            var path = Util.GetImageNodeResFile(nodeModel.Identifier);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            Task.Run(() =>
            {
                if (ServerSessionUtil.UploadImageData(User.Instance, new List<ImageRecord> { new ImageRecord { identifier = nodeModel.Identifier, imagePath = path } }) == "200")
                {
                    nodeModel.NodeImageUploaded = true;
                    // The store's transaction (its counter and diff list) belongs to the UI thread.
                    Dispatcher.Invoke(() => DataInstanceManager.DataTransactionChangeAction(() => new NodeRepository(DatabaseType.Local).SaveToDatabase(nodeModel)));
                }
            });
        }

        /// <summary>
        /// 重新取得图片地址，图片节点重新载入图片
        /// </summary>
        private void ReFetchImages()
        {
            var map = mindMap.MapModel;
            var imageNodes = map.GetNodeModels().Where(n => n.NodeType == MMNodeType.Image).ToList();
            Task.Run(() =>
            {
                HttpWebRequest request = null;
                DataRequestResult result;
                List<CloudImageURI> uris;
                if (ServerSessionUtil.RequestImageURIs(new List<MapModel> { map }, ref request, out result).TryGetValue(map.Identifier, out uris))
                {
                    foreach (var uri in uris)
                    {
                        var node = imageNodes.FirstOrDefault(n => n.Identifier == uri.identifier);
                        if (node != null)
                        {
                            node.ContentImageUrl = uri.imageUrl;
                        }
                    }
                    // The store's transaction (its counter and diff list) belongs to the UI thread.
                    Dispatcher.Invoke(() => DataInstanceManager.DataTransactionChangeAction(() => new NodeRepository(DatabaseType.Local).SaveToDatabase(imageNodes)));
                }
                Dispatcher.Invoke(() => EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<NodeImageURIUpdated>().Publish(imageNodes));
            });
        }

        private void RefreshUndoItems()
        {
            undoItem.IsEnabled = mindMap.MapModel?.UndoMG?.CanUndo() == true;
            redoItem.IsEnabled = mindMap.MapModel?.UndoMG?.CanRedo() == true;
        }
        #endregion

        #region 菜单
        /// <summary>
        /// 打开.mindnet文件（MindFileExport的逆过程）：图片解到temp\image由ToModel读回，存为工作区的新导图
        /// </summary>
        private void OpenFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "MindNet|*.mindnet" };
            var workSpace = mindMap.MapModel?.WorkSpaceModel ?? WorkSpaces.First();
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            string imageFolder = Path.Combine(LocalConfigHelper.GetRootFolder(), "temp", "image");
            Directory.CreateDirectory(imageFolder);
            MapModel map;
            using (var archive = new ZipArchive(File.OpenRead(dialog.FileName)))
            {
                foreach (var entry in archive.Entries.Where(p => p.FullName.StartsWith("image/")))
                {
                    using (var image = entry.Open())
                    using (var file = File.Create(Path.Combine(imageFolder, entry.Name)))
                    {
                        image.CopyTo(file);
                    }
                }
                using (var reader = new StreamReader(archive.GetEntry("map.json").Open()))
                {
                    map = JsonConvert.DeserializeObject<MMMapExportModel>(reader.ReadToEnd()).ToModel();
                }
            }
            var nodeRepository = new NodeRepository(DatabaseType.Local);
            // A map the store already holds (the same file opened again) gets new map and node ids.
            // Its pictures are saved under the new ids by SaveImage.
            if (WorkSpaces.SelectMany(w => w.GetAllMaps()).Any(m => m.Identifier == map.Identifier))
            {
                map.Identifier = Guid.NewGuid().ToString();
                map.RootNodeModel = nodeRepository.CopyNodeModel(map.RootNodeModel, true, true);
                map.RootNodeIdentifier = map.RootNodeModel.Identifier;
                map.RootNodeModel.MapIdentifier = map.Identifier;
            }
            // Every node belongs to the opened map, as its root does (a file exported before names
            // the source map on the other nodes).
            nodeRepository.ValidateChildModel(map.RootNodeModel);
            map.SaveImage();
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                var mapRepository = new MapRepository(DatabaseType.Local);
                mapRepository.AddSubModel(map, true, workSpace.rootFileModel);
                mapRepository.SaveData(map);
            });
            treeMgr.Load(WorkSpaces);
            ShowMap(map);
        }

        private void ExportImages()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (mindMap.MapModel != null && dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The finished callback runs inside the processor's lock, so the box is shown after it.
                ImgExportProcessor.GetInstance().ExportImgForMapModel(mindMap.MapModel, dialog.SelectedPath, () => Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("图片导出完成"))));
            }
        }

        private void Print()
        {
            var dialog = new PrintDialog();
            if (mindMap.MapModel == null || dialog.ShowDialog() != true)
            {
                return;
            }
            var document = new FixedDocument();
            foreach (var image in mindMap.GetPrintImages())
            {
                var page = new FixedPage { Width = dialog.PrintableAreaWidth, Height = dialog.PrintableAreaHeight };
                page.Children.Add(new Image { Source = image, Width = page.Width, Height = page.Height, Stretch = Stretch.Uniform });
                document.Pages.Add(new PageContent { Child = page });
            }
            dialog.PrintDocument(document.DocumentPaginator, mindMap.MapModel.Name);
        }

        private List<MindNormalNode> SelectedNodes()
        {
            return mindMap.CurrentSelectedNodes.OfType<MindNormalNode>().ToList();
        }

        private void SetFont()
        {
            var fonts = Util.GetSystemFontNames();
            string text = "";
            object choice;
            if (Dialogs.Ask("字体", ref text, t => fonts.Where(f => f.StartsWith(t, StringComparison.OrdinalIgnoreCase)).ToList(), out choice))
            {
                var font = new Typeface(choice as string ?? text);
                SelectedNodes().ForEach(n => n.SetFontWithUndo(font, 0, true));
            }
        }

        private void SetFontSize()
        {
            string text = "14";
            double size;
            if (Dialogs.Ask("字号", ref text) && double.TryParse(text, out size))
            {
                SelectedNodes().ForEach(n => n.SetFontSizeWithUndo(size, true));
            }
        }

        private void SetColor(Action<MindNormalNode, SolidColorBrush> set)
        {
            var dialog = new System.Windows.Forms.ColorDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var brush = new SolidColorBrush(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
                SelectedNodes().ForEach(n => set(n, brush));
            }
        }

        /// <summary>
        /// 切换布局；节点在各布局下的自定义宽度由SetSkinInfo带过去
        /// </summary>
        private void SetLayout(PageLayoutType layoutType)
        {
            var map = mindMap.MapModel;
            if (map == null || map.LayoutType == layoutType)
            {
                return;
            }
            var oldLayoutType = map.LayoutType;
            map.LayoutType = layoutType;
            DataInstanceManager.DataTransactionChangeAction(() => new MapRepository(DatabaseType.Local).SaveToDatabase(map));
            mindMap.RootNode.SetSkinInfo(skin, oldLayoutType, layoutType);
            ShowMap(map);
        }

        private void LogOut()
        {
            mindMap.EndEditNode();
            ServerSessionUtil.UserLogOut();
            Reload();
            MessageBox.Show("已注销");
        }

        /// <summary>
        /// 修改密码：控件自带标题栏（拖动ParentForm）和关闭框，放在无边框的WinForms窗口里
        /// </summary>
        private void ChangePassword()
        {
            var control = new ChangePasswordForm();
            var form = new System.Windows.Forms.Form { FormBorderStyle = System.Windows.Forms.FormBorderStyle.None, ClientSize = control.Size, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, ShowInTaskbar = false };
            form.Controls.Add(control);
            control.CloseButtonEvent += () => form.Close();
            form.ShowDialog();
        }

        private void CloudProjects()
        {
            string state = "";
            var projects = ServerSessionUtil.RequestProjectList(ref state);
            if (projects == null)
            {
                MessageBox.Show("获取云端项目失败: " + state);
                return;
            }
            var form = new CloudListForm(projects.Select(p => Tuple.Create(p.name, p.identifier)));
            form.AddButton("下载", async ids =>
            {
                var result = await ServerSessionUtil.RequestProjectData(projects.Where(p => ids.Contains(p.identifier)).ToList(), ClientType.Student);
                AddWorkSpaces(result.Item1, result.Item2);
            });
            form.AddButton("回收站", ids => RecycleBin());
            Dialogs.Host("云端项目", form, 420, 480).ShowDialog();
        }

        private void RecycleBin()
        {
            string state = "";
            var items = ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref state);
            if (items == null)
            {
                MessageBox.Show("获取云端回收站失败: " + state);
                return;
            }
            var form = new CloudListForm(items.Select(i => Tuple.Create(i.name, i.identifier)));
            form.AddButton("恢复", ids =>
            {
                HttpWebRequest request = null;
                ServerSessionUtil.RequestCloudRecycleFileList(ids, ref request, async (progress, downloadModel, result) =>
                {
                    // A failed restore comes as progress 0 with no data and a state other than 200.
                    if (progress >= 100 || result.State != "200")
                    {
                        var spaces = downloadModel == null ? new List<WorkSpaceModel>() : await downloadModel.SaveData(ClientType.Student);
                        // A failed local save (null) is shown as the failure "500".
                        Dispatcher.Invoke(() => AddWorkSpaces(spaces ?? new List<WorkSpaceModel>(), spaces == null ? "500" : result.State));
                    }
                });
            });
            Dialogs.Host("云端回收站", form, 420, 480).ShowDialog();
        }

        /// <summary>
        /// 下载到本地库的工作区替换同一工作区，加入导图树
        /// </summary>
        private void AddWorkSpaces(List<WorkSpaceModel> spaces, string state)
        {
            if (state != "200")
            {
                MessageBox.Show("下载失败: " + state);
                return;
            }
            WorkSpaces.RemoveAll(w => spaces.Any(s => s.identifier == w.identifier));
            WorkSpaces.AddRange(spaces);
            treeMgr.Load(WorkSpaces);
            var shown = spaces.FirstOrDefault(s => s.identifier == mindMap.MapModel?.WorkSpaceIdentifier);
            if (shown != null)
            {
                ShowMap(shown.GetLastShowMapModel());
            }
            MessageBox.Show("下载完成");
        }

        private void Upload()
        {
            Task.Run(() => ServerSessionUtil.UploadFileDataIncrementaly(WorkSpaces))
                .ContinueWith(t => Dispatcher.Invoke(() => MessageBox.Show(!t.IsFaulted && t.Result ? "上传完成" : "上传失败")));
        }

        private void CheckVersion()
        {
            var info = ServerSessionUtil.GetServerVersion(DownloadChannel.MindNet.ToString());
            if (info == null || info.version == Assembly.GetExecutingAssembly().GetName().Version.ToString())
            {
                MessageBox.Show("已是最新版本");
                return;
            }
            MessageBox.Show("新版本 " + info.version + "\n" + info.content);
            if (!string.IsNullOrEmpty(info.downloadUrl))
            {
                Process.Start(info.downloadUrl);
            }
            if (info.forceUpdate)
            {
                Application.Current.Shutdown();
            }
        }

        private void FeedBack()
        {
            string text = "";
            string contact = User.Instance.Email ?? "";
            if (Dialogs.Ask("意见反馈", ref text) && Dialogs.Ask("联系邮箱", ref contact))
            {
                MessageBox.Show(ServerSessionUtil.SendFeedBack2Server(text, contact) == "200" ? "反馈已发送" : "反馈未发送");
            }
        }
        #endregion
    }
}
