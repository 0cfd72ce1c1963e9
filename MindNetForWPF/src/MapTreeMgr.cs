/*
 * Builds the workspace tree view from a list of workspace models. Load calls the base Clear, then
 * walks each workspace's root map depth-first through AddMapTree. AddMapTree creates a node,
 * registers it under the map's Identifier, calls AddMap, attaches the node and then recurses into
 * ChildFileModels. Every node is expanded at the end.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Business.BusinessModel;
using MindNetCommon.Helper;

namespace MindNetForWPF
{
    /// <summary>
    /// 工作区的目录与导图树
    /// </summary>
    public class MapTreeMgr : BaseTreeViewMgr
    {
        public MapTreeMgr(TreeView treeView) : base(treeView)
        {
        }

        public void Load(List<WorkSpaceModel> workSpaceModels)
        {
            Clear();
            foreach (var workSpace in workSpaceModels)
            {
                AddMapTree(workSpace.rootFileModel);
            }
            TargetTreeView.ExpandAll();
        }

        // Parents are added before their children, because AddNodeToTreeView finds the parent in the node table.
        private void AddMapTree(MapModel mapModel)
        {
            // A null rootFileModel adds nothing for that workspace, and a null child is skipped
            // without stopping its siblings.
            if (mapModel == null)
            {
                return;
            }
            var node = CreateNewNode(mapModel);
            AddNodeToTable(mapModel.Identifier, node);
            AddMap(mapModel);
            AddNodeToTreeView(mapModel, node);
            foreach (var child in mapModel.ChildFileModels)
            {
                AddMapTree(child);
            }
        }
    }
}
