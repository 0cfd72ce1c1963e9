/*
 * Bundles lists for an upload: workspaces, maps and nodes, each in a server form and a local model
 * form, plus image records.
 */
using Business.JsonData;
using System.Collections.Generic;

namespace Business.BusinessModel.Model
{
    public class UploadDataInfo
    {
        public List<ServerSpaceModel> ServerSpaceModels { get; set; }
        public List<WorkSpaceModel> WorkspaceModels { get; set; }
        public List<ServerMapModel> ServerMapModels { get; set; }
        public List<MapModel> MapModels { get; set; }
        public List<ServerNodeModel> ServerNodeModels { get; set; }
        public List<NodeModel> NodeModels { get; set; }
        public List<ImageRecord> ImageRecords { get; set; }

        /// <summary>
        /// Every list starts empty rather than null, so callers can Add at once, though the public
        /// setters can still replace a list with null.
        /// </summary>
        public UploadDataInfo()
        {
            ServerSpaceModels = new List<ServerSpaceModel>();
            WorkspaceModels = new List<WorkSpaceModel>();
            ServerMapModels = new List<ServerMapModel>();
            MapModels = new List<MapModel>();
            ServerNodeModels = new List<ServerNodeModel>();
            NodeModels = new List<NodeModel>();
            ImageRecords = new List<ImageRecord>();
        }
    }
}
