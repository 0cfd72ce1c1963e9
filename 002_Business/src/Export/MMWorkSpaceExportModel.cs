/*
 * Names a workspace for export and points by identifier to its root file and the file last opened.
 */
namespace Business.Export	
{
    public class MMWorkSpaceExportModel
    {
        public string identifier { get; set; }
        public string rootFileIdentifier { get; set; }
        public string name { get; set; }
        public string lastOpenFileID { get; set; }
    }
}
