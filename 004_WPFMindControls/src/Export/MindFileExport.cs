/*
 * Writes a map and its sub-maps into one zip archive. The export model goes in as JSON in a
 * map.json entry. Then each image node, found by walking a map's nodes and recursing into its
 * child maps, adds one image entry. Nodes with no cached picture file are left out.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.Enum;
using Business.Export;
using MindNetCommon;
using Newtonsoft.Json;

namespace WPFMindControls
{
    /// <summary>
    /// 导出幂宝文件（.mindnet）：一个 zip，map.json 是导图与其节点树（含子图）的导出模型，
    /// image/&lt;节点id&gt; 是插图节点的图片，导入时解到 temp\image，由 ToModel 按节点 id 读回
    /// </summary>
    public class MindFileExport
    {
        public void Export(MapModel mapModel, string filePath)
        {
            MMMapExportModel exportModel = mapModel.ToExportEntity();
            // FileMode.Create overwrites any existing file, and the archive is disposed before the
            // stream so the zip is completed first.
            using (FileStream stream = new FileStream(filePath, FileMode.Create))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                ZipArchiveEntry mapEntry = archive.CreateEntry("map.json");
                // The writer is disposed before images are added, since a zip in create mode
                // allows only one open entry stream at a time.
                using (StreamWriter writer = new StreamWriter(mapEntry.Open(), Encoding.UTF8))
                {
                    writer.Write(JsonConvert.SerializeObject(exportModel));
                }
                AddImages(archive, mapModel);
            }
        }

        private void AddImages(ZipArchive archive, MapModel mapModel)
        {
            foreach (NodeModel nodeModel in mapModel.NodeModels)
            {
                if (nodeModel.NodeType != MMNodeType.Image)
                {
                    continue;
                }
                // A copied node has a new id; its picture is still cached under the source's id.
                string imageFile = Util.GetImageNodeResFile(nodeModel.Identifier);
                if (string.IsNullOrEmpty(imageFile) && !string.IsNullOrEmpty(nodeModel.SourceImageID))
                {
                    imageFile = Util.GetImageNodeResFile(nodeModel.SourceImageID);
                }
                if (!string.IsNullOrEmpty(imageFile))
                {
                    // The entry is named by this node's own id even when the file was found under
                    // the source id, so the import finds it for this node.
                    archive.CreateEntryFromFile(imageFile, "image/" + nodeModel.Identifier);
                }
            }
            if (mapModel.ChildFileModels != null)
            {
                foreach (MapModel childMapModel in mapModel.ChildFileModels)
                {
                    // Child-map images share the same flat image folder, keyed by node id.
                    AddImages(archive, childMapModel);
                }
            }
        }
    }
}
