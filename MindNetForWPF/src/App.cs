/*
 * The start of MindNet: shows and logs the messages the parts publish, loads the fonts, logs in
 * with the saved user, reads that account's local store and formula mode and opens the main window
 * on the workspace's last shown map. An empty store first gets one workspace whose root folder
 * holds one map with a root node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using DAL;
using FormulaTextEditor.Data;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;

namespace MindNetForWPF
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A failed call (a server that does not answer throws "500") is shown and the program goes on.
            DispatcherUnhandledException += (s, args) =>
            {
                MessageBox.Show(args.Exception.Message, "错误");
                args.Handled = true;
            };
            var events = EventAggregatorRepository.GetInstance().eventAggregator;
            events.GetEvent<SendMessageEvent>().Subscribe(ShowMessage);
            // The branch export publishes its end from its worker thread.
            events.GetEvent<ExportingFileEvent>().Subscribe(exporting =>
            {
                if (!exporting)
                {
                    Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("文件导出结束")));
                }
            });
            #region 地图控件读取的图标
            Resources["icon-shrink"] = Geometry.Parse("M0,4 H10 V6 H0 Z");
            Resources["icon-enlarge"] = Geometry.Parse("M0,4 H4 V0 H6 V4 H10 V6 H6 V10 H4 V6 H0 Z");
            Resources["icon-node_note"] = Geometry.Parse("M0,0 H10 V7 H4 L1,10 V7 H0 Z");
            Resources["icon-node_add_new"] = Geometry.Parse("M0,0 H10 V10 H0 Z M2,4 V6 H4 V8 H6 V6 H8 V4 H6 V2 H4 V4 Z");
            Resources["Icon_formula_insert"] = Geometry.Parse("M8,0 H2 L6,5 L2,10 H8 V8 H5 L8,5 L5,2 H8 Z");
            Resources["icon_submap_icon"] = Geometry.Parse("M0,0 H6 V6 H0 Z M4,4 H10 V10 H4 Z");
            Resources["icon_gotoMainMap_icon"] = Geometry.Parse("M5,0 L10,5 H7 V10 H3 V5 H0 Z");
            #endregion

            FormulaTextEditor.Data.FontUtil.InitData();
            WPFMindControls.Data.FontUtil.InitData();
            try
            {
                Util.UserLog();
            }
            catch (Exception)
            {
                // UserLog has published the error, which ShowMessage shows. The program goes on as the guest.
            }
            LoadStore();
            new MainWindow().Show();
        }

        /// <summary>
        /// 各部分发布的消息：每条记入日志；错误、异常与警告在界面线程上显示，不等显示完
        /// </summary>
        private void ShowMessage(TrackedMessage message)
        {
            bool shown = message.Type == MessageType.Error || message.Type == MessageType.Exception || message.Type == MessageType.Warning;
            if (!shown)
            {
                Logger.LogInfo(message.Type + ": " + message.Message);
                return;
            }
            Logger.LogError(message.Type + ": " + message.Message, message.Exception);
            string text = (message.Message + "\n" + message.Exception?.Message).Trim();
            Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(text, message.Type == MessageType.Warning ? "提示" : "错误")));
        }

        /// <summary>
        /// 读取当前账户的本地库（空库先得到第一个工作区）与账户的公式设置；启动时及登录、注销后
        /// </summary>
        public static void LoadStore()
        {
            DataInstanceManager.GetInstance().InitDataFromDataBase(spaces =>
            {
                if (!spaces.Any())
                {
                    spaces.Add(NewWorkSpace());
                }
            });
            FormulaConfiger.GetInstance().InitFormulaMode(true);
        }

        /// <summary>
        /// 新建工作区：根目录下一张只有根节点的导图，存入本地库
        /// </summary>
        private static WorkSpaceModel NewWorkSpace()
        {
            var workSpace = new WorkSpaceModel { identifier = Guid.NewGuid().ToString(), name = "我的导图" };
            var folder = new MapModel { Name = workSpace.name, FileType = MMMapType.Group, WorkSpaceIdentifier = workSpace.identifier, WorkSpaceModel = workSpace };
            workSpace.rootFileIdentifier = folder.Identifier;
            workSpace.rootFileModel = folder;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                NewMap("中心主题", folder);
                new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(new List<WorkSpaceModel> { workSpace });
                new MapRepository(DatabaseType.Local).SaveData(folder);
            });
            return workSpace;
        }

        /// <summary>
        /// 在parent下新建导图与它的根节点（与导图同名）；调用者在同一事务中以SaveData存入本地库
        /// </summary>
        public static MapModel NewMap(string name, MapModel parent)
        {
            var map = new MapModel { Name = name, FileType = MMMapType.Item };
            new MapRepository(DatabaseType.Local).AddSubModel(map, true, parent);
            var root = new NodeModel { NodeString = name, NodeType = MMNodeType.Root, MapModel = map, MapIdentifier = map.Identifier };
            map.RootNodeModel = root;
            map.RootNodeIdentifier = root.Identifier;
            return map;
        }
    }
}
