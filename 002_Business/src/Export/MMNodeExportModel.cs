/*
 * Describes one node of an exported map. Identifier strings link it to its parent, its map and its
 * sub-nodes, while subNodeModels holds the nested node objects themselves, so the same tree
 * appears both as IDs and as objects. Colors and image size are kept as lists of doubles, and font
 * and custom widths as string-keyed dictionaries. Formulas and links attach as lists of model
 * objects.
 */
using Business.BusinessModel.Model;
using System.Collections.Generic;

namespace Business.Export
{
    public class MMNodeExportModel
    {
        public string identifier { get; set; }
        public string parentIdentifier { get; set; }
        public string mapIdentifier { get; set; }
        public int nodeType { get; set; }
        public bool hideSubNode { get; set; }
        public string nodeString { get; set; }
        public string contentImageURL { get; set; }
        public int alignment { get; set; }
        public List<string> subNodeIdentifiers { get; set; }
        public Dictionary<string, string> font { get; set; }
        public List<double> textColor { get; set; }
        public List<double> borderColor { get; set; }
        public List<double> contentColor { get; set; }
        public List<double> imageSize { get; set; }
        public List<string> contentMapIdentifiers { get; set; }
        public List<string> leftNodeIDs { get; set; }
        public List<string> rightNodeIDs { get; set; }
        public Dictionary<string, int> customContentWidth { get; set; }

        public List<MMNodeExportModel> subNodeModels { get; set; }
        public List<Business.Model.FormulaModel> formulaString { get; set; }
        public List<LinkModel> linkModels { get; set; }

        /// <summary>
        /// Only the three model lists are created here, so a new node can take sub-nodes, formulas
        /// and links at once; every other list and dictionary stays null until assigned, and code
        /// reading them must allow for that.
        /// </summary>
        public MMNodeExportModel()
        {
            subNodeModels = new List<MMNodeExportModel>();
            formulaString = new List<Business.Model.FormulaModel>();
            linkModels = new List<LinkModel>();
        }
    }
}
