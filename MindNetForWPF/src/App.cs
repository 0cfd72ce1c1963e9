/*
 * The start of MindNet: loads the fonts and the formula mode, logs in with the saved user, reads
 * the local store and opens the main window on the workspace's last shown map. An empty store
 * first gets one workspace whose root folder holds one map with a root node.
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
            // a failed call (a server that does not answer throws "500") is shown, the program goes on
            DispatcherUnhandledException += (s, args) =>
            {
                MessageBox.Show(args.Exception.Message, "错误");
                args.Handled = true;
            };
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
            FormulaConfiger.GetInstance().InitFormulaMode(true);
            try
            {
                Util.UserLog();
            }
            catch (Exception ex)
            {
                // UserLog has published the error; the program goes on as guest
                MessageBox.Show(ex.Message);
            }
            DataInstanceManager.GetInstance().InitDataFromDataBase(spaces =>
            {
                if (!spaces.Any())
                {
                    spaces.Add(NewWorkSpace());
                }
                new MainWindow().Show();
            });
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
            var map = new MapModel { Name = "中心主题", FileType = MMMapType.Item };
            new MapRepository(DatabaseType.Local).AddSubModel(map, false, folder);
            var root = new NodeModel { NodeString = map.Name, NodeType = MMNodeType.Root, MapModel = map, MapIdentifier = map.Identifier };
            map.RootNodeModel = root;
            map.RootNodeIdentifier = root.Identifier;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(new List<WorkSpaceModel> { workSpace });
                new MapRepository(DatabaseType.Local).SaveData(folder);
            });
            return workSpace;
        }
    }
}
