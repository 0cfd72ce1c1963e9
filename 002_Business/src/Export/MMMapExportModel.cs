/*
 * Describes one map for export as a tree. Identifier strings link it to its workspace, parent and
 * root node, childFileModels nests further maps of the same type, and rootNodeModel carries the
 * map's node tree.
 */
using System.Collections.Generic;

namespace Business.Export	
{
	public class MMMapExportModel
	{
        public string identifier { get; set; }
        public string workSpaceIdentifier { get; set; }
        public string parentIdentifier { get; set; }
        public string rootNodeIdentifier { get; set; }
        public string name { get; set; }
        public int skinIndex { get; set; }
        public bool expanded { get; set; }
        public int type { get; set; }
        public int layoutType { get; set; }
        public int lineType { get; set; }
        public List<string> childsIdentifiers { get; set; }

        /// <summary>
        /// The constructor creates nothing, so both lists and rootNodeModel start null.
        /// </summary>
        public List<MMMapExportModel> childFileModels { get; set; }
        public MMNodeExportModel rootNodeModel { get; set; }
		public MMMapExportModel ()
		{
		}
	}
}
