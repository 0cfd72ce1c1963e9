/*
 * Checks the conversions between server JSON records, in-memory map and node models, and export
 * entities. Each test goes both ways and feeds in malformed fields. Other tests cover model
 * copying, change detection, formula resource keys, label conversion, image saving and the paste
 * board. Data comes from the Reply text or from SampleMap, a small hand-wired tree, so no test
 * builds on another's results. One test subscribes to the process-wide message event and counts
 * what the conversions publish.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Export;
using Business.JsonData;
using Infrastucture;
using Infrastucture.EventNames;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MindNet.Tests.Business
{
    public class ModelConversionTests
    {
        /// <summary>
        /// One download reply as the server sends it. List and object fields (child ids, font,
        /// links, formulas, widths) are JSON text inside strings. Some values come in odd forms:
        /// leftNodeIDs "oops", colours with and without '#', an empty id in subNodeIdentifiers, and
        /// two image-size notations.
        /// </summary>
        const string Reply = @"{""state"":""200"",
 ""tworkspaces"":[{""identifier"":""w1"",""name"":""Space"",""rootFileIdentifier"":""m1"",""lastOpenFileID"":""m2""}],
 ""tfiles"":[{""identifier"":""m1"",""workSpaceIdentifier"":""w1"",""name"":""Root"",""type"":0,""layoutType"":2,""lineType"":1,""childsIdentifiers"":""[\""m2\""]"",""weights"":""t9"",""deviceCode"":""d""},
            {""identifier"":""m2"",""workSpaceIdentifier"":""w1"",""parentIdentifier"":""m1"",""rootNodeIdentifier"":""n1"",""name"":""Map"",""type"":1,""childsIdentifiers"":""""}],
 ""tnodes"":[{""identifier"":""n1"",""mapIdentifier"":""m2"",""nodeType"":0,""nodeString"":""centre"",""subNodeIdentifiers"":""[\""n2\"",\""\""]"",""leftNodeIDs"":""oops"",
              ""font"":""{\""Name\"":\""Arial\"",\""size\"":\""14\"",\""style\"":\""3\""}"",""textColor"":""FF0000"",""borderColor"":""#00FF00"",""imageSize"":""{Width=12, Height=34}"",
              ""mutiContentWidth"":""{\""Classical\"":200}"",""link"":""[{\""LinkText\"":\""t\"",\""LinkNodeId\"":\""n2\"",\""LinkIsLost\"":true,\""LinkRange\"":{\""Location\"":1,\""Length\"":2}}]"",
              ""formulaString"":""[{\""formulaLatex\"":\""x^2\"",\""formulaLocation\"":3}]""},
             {""identifier"":""n2"",""parentIdentifier"":""n1"",""mapIdentifier"":""m2"",""nodeType"":4,""contentImageURL"":""http://127.0.0.1/i/n2.png"",""imageSize"":""120,80""}]}";

        /// <summary>
        /// Parsed anew on each call, so an edit to one JObject can't reach another test.
        /// </summary>
        static JObject Download() => JObject.Parse(Reply);

        [Fact]
        public void ServerJsonToModelsAndBack()
        {
            var reply = Download();
            // Each array is bound to the server record type first, then ToModelList converts it;
            // Single also asserts the reply holds exactly one workspace.
            var space = reply["tworkspaces"].ToObject<List<ServerSpaceModel>>().ToModelList().Single();
            var maps = reply["tfiles"].ToObject<List<ServerMapModel>>().ToModelList();
            var nodes = reply["tnodes"].ToObject<List<ServerNodeModel>>().ToModelList();
            Assert.Equal(("w1", "m1", "m2"), (space.identifier, space.rootFileIdentifier, space.lastOpenFileID));
            // childsIdentifiers arrives as the JSON text ["m2"] inside a string and comes out as a
            // parsed list.
            Assert.Equal(new[] { "m2" }, maps[0].ChildsIdentifiers);
            // Per these asserts, type 0, layoutType 2 and lineType 1 read as Group, Classical and
            // Poly, and weights lands in CloudHightPriorityModifyTime.
            Assert.Equal((MMMapType.Group, PageLayoutType.Classical, MMLineType.Poly, "t9"), (maps[0].FileType, maps[0].LayoutType, maps[0].LineType, maps[0].CloudHightPriorityModifyTime));
            Assert.Equal(MMMapType.Item, maps[1].FileType);

            var root = nodes[0];
            // The font JSON holds size and style as strings ("14", "3"); the model exposes them as
            // ints.
            Assert.Equal(("Arial", 14, 3), (root.FontName, root.FontSize, root.FontStyle));
            // Colours gain a leading '#' whether the server sent "FF0000" or "#00FF00"; an absent
            // contentColor stays null.
            Assert.Equal(("#FF0000", "#00FF00", null), (root.TextColor, root.BorderColor, root.ContentColor));
            // The brace notation "{Width=12, Height=34}" is parsed into the pair (12, 34).
            Assert.Equal(new KeyValuePair<int, int>(12, 34), root.ImageSize);
            Assert.Equal(200, root.customContentWidth["Classical"]);
            Assert.True(root.LinkModels.Single().LinkIsLost);
            Assert.Equal("x^2", root.FormulaModels.Single().formulaLatex);
            Assert.Equal("http://127.0.0.1/i/n2.png", nodes[1].ContentImageUrl);

            // On the way back the empty id is dropped from subNodeIdentifiers, giving ["n2"], and
            // the unreadable "oops" becomes the empty list "[]".
            var back = nodes.ToEntityList();
            Assert.Equal("[\"n2\"]", back[0].subNodeIdentifiers);
            Assert.Equal("[]", back[0].leftNodeIDs);
            // Writing strips the '#' again, so both colours return as bare hex.
            Assert.Equal(("FF0000", "00FF00", null), (back[0].textColor, back[0].borderColor, back[0].contentColor));
            Assert.Equal("{\"Name\":\"Arial\",\"size\":\"14\",\"style\":\"3\"}", back[0].font);
            // Both size notations are written as "width,height": 12,34 from the brace form and
            // 120,80 from the plain form.
            Assert.Equal(("12,34", "120,80"), (back[0].imageSize, back[1].imageSize));
            Assert.Equal("{\"Classical\":200}", back[0].mutiContentWidth);
            Assert.Equal("http://127.0.0.1/i/n2.png", back[1].ToModel().ContentImageUrl);
            var mapBack = maps[0].ToEntity();
            // The Group type goes back to 0 and the child list back to JSON text.
            Assert.Equal(("[\"m2\"]", 0, "Root"), (mapBack.childsIdentifiers, mapBack.type, mapBack.name));
            Assert.Equal("m1", space.ToEntity().rootFileIdentifier);
        }

        [Fact]
        public void ImageSizeTextWithoutTwoPartsIsZero()
        {
            // A size text with one part ("5") doesn't fail the conversion; the pair falls back to
            // (0, 0).
            var node = new ServerNodeModel { identifier = "n", imageSize = "5" }.ToModel();
            Assert.Equal(new KeyValuePair<int, int>(0, 0), node.ImageSize);
        }

        [Fact]
        public void BadFontFailsTheNodeAndBadWidthsOnlyReport()
        {
            var messages = new List<TrackedMessage>();
            // The aggregator is one shared instance, so this list collects every message published
            // after the subscription.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Subscribe(messages.Add);
            // mutiContentWidth is a JSON array where an object is read, and the font has a
            // readable size but no name or style.
            var node = new ServerNodeModel { identifier = "n", mutiContentWidth = "[1]", font = "{\"size\":\"12\"}" }.ToModel();
            Assert.Equal(12, node.FontSize);
            // The bad widths are only reported: the node is still built with font size 12, its
            // width map is empty, and exactly one Error message is sent.
            Assert.Empty(node.CustomContentWidth);
            Assert.Single(messages, m => m.Type == MessageType.Error);
            // A non-numeric font size instead throws out of ToModel; the count rising to 2 shows
            // that this call also published a message.
            Assert.ThrowsAny<Exception>(() => new ServerNodeModel { identifier = "n", font = "{\"size\":\"big\"}" }.ToModel());
            Assert.Equal(2, messages.Count);
        }

        /// <summary>
        /// Builds map m with child map s and root r. Under r sit a Label node t (content link to s,
        /// a custom width, a lost link) and an Image node i. i is on the left side and t on the
        /// right. Ids and model references are both filled in, because the tests compare both.
        /// </summary>
        static MapModel SampleMap()
        {
            var map = new MapModel { Identifier = "m", Name = "Map", FileType = MMMapType.Item };
            var sub = new MapModel { Identifier = "s", ParentFileModel = map };
            map.ChildFileModels.Add(sub);
            map.ChildsIdentifiers.Add("s");
            var root = new NodeModel { Identifier = "r", NodeString = "root", TextColor = "#0A141E", ContentColor = "#FFFFFF" };
            root.SetFont("Arial", 16);
            var text = new NodeModel { Identifier = "t", NodeString = "text", NodeType = MMNodeType.Label, ParentNodeModel = root };
            text.ContentMapIdentifiers.Add("s");
            text.CustomContentWidth["Classical"] = 300;
            text.LinkModels.Add(new LinkModel { LinkRange = new global::Business.Model.Range(0, 2), LinkIsLost = true });
            var image = new NodeModel { Identifier = "i", NodeString = "pic", NodeType = MMNodeType.Image, ContentImageUrl = "u", ImageSize = new KeyValuePair<int, int>(120, 80), ParentNodeModel = root };
            // Sub-nodes and their ids are added in the same order, so SubNodeModels[0] is t and
            // [1] is i in the tests below.
            foreach (var n in new[] { text, image }) { root.SubNodeModels.Add(n); root.SubNodeIdentifiers.Add(n.Identifier); }
            root.LeftNodeIDs.Add("i"); root.LeftNodeModels.Add(image);
            root.RightNodeIDs.Add("t"); root.RightNodeModels.Add(text);
            map.RootNodeModel = root;
            map.RootNodeIdentifier = "r";
            root.MapModel = map;
            return map;
        }

        [Fact]
        public void ExportModelsToJsonAndBack()
        {
            // Going through JSON text, not just the entity, makes the round trip also cover the
            // export model's property names.
            var json = JsonConvert.SerializeObject(SampleMap().ToExportEntity());
            var map = JsonConvert.DeserializeObject<MMMapExportModel>(json).ToModel();
            var root = map.RootNodeModel;
            Assert.Equal(("root", "Arial", 16, "#0A141E", "#FFFFFF", null), (root.NodeString, root.FontName, root.FontSize, root.TextColor, root.ContentColor, root.BorderColor));
            var text = root.SubNodeModels[0];
            var image = root.SubNodeModels[1];
            // The image node's text "pic" comes back null while its URL is kept.
            Assert.Equal(("text", null, "u"), (text.NodeString, image.NodeString, image.ContentImageUrl));
            Assert.Equal(new KeyValuePair<int, int>(120, 80), image.ImageSize);
            // t's content link is restored to the very child map object of the rebuilt map, not a
            // second instance.
            Assert.Same(map.ChildFileModels.Single(), text.ContentMapModels.Single());
            Assert.Equal(300, text.customContentWidth["Classical"]);
            Assert.Same(image, root.LeftNodeModels.Single());
            Assert.Same(root, text.ParentNodeModel);
            // Every rebuilt node has its MapModel pointing back at the rebuilt map.
            Assert.All(map.NodeModels, n => Assert.Same(map, n.MapModel));

            var bare = JObject.Parse(json);
            // The formula and link lists are set to JSON null; the conversion must still succeed
            // and yield a root.
            bare["rootNodeModel"]["formulaString"] = null;
            bare["rootNodeModel"]["linkModels"] = null;
            Assert.NotNull(bare.ToObject<MMMapExportModel>().ToModel().RootNodeModel);
        }

        [Fact]
        public void CopyInstanceCopiesTheSubtree()
        {
            var map = SampleMap();
            var space = new WorkSpaceModel { identifier = "w", rootFileIdentifier = "m", rootFileModel = map };
            map.WorkSpaceModel = space;
            // Copying the workspace copies its root map as well; the original keeps its workspace
            // while the copy points at the copied one.
            var spaceCopy = space.CopyInstance();
            var copy = spaceCopy.rootFileModel;
            Assert.NotSame(map, copy);
            Assert.Same(space, map.WorkSpaceModel);
            Assert.Same(spaceCopy, copy.WorkSpaceModel);

            var root = map.RootNodeModel;
            var rootCopy = copy.RootNodeModel;
            // Same ids in the same walk order, yet no node object is shared between the two trees.
            Assert.Equal(root.GetAllNodes().Select(n => n.Identifier), rootCopy.GetAllNodes().Select(n => n.Identifier));
            Assert.All(rootCopy.GetAllNodes(), n => Assert.Same(copy, n.MapModel));
            Assert.Empty(root.GetAllNodes().Intersect(rootCopy.GetAllNodes()));
            var textCopy = rootCopy.SubNodeModels[0];
            Assert.Same(rootCopy, textCopy.ParentNodeModel);
            Assert.Same(rootCopy.SubNodeModels[1], rootCopy.LeftNodeModels.Single());
            Assert.True(textCopy.LinkModels.Single().LinkIsLost);
            // Editing the copy's widths, link range and id list below must leave the original's
            // values (300, 0, empty) untouched.
            textCopy.customContentWidth["Classical"] = 1;
            textCopy.LinkModels[0].LinkRange.Location = 5;
            textCopy.SubNodeIdentifiers.Add("x");
            Assert.Equal(300, root.SubNodeModels[0].CustomContentWidth["Classical"]);
            Assert.Equal(0, root.SubNodeModels[0].LinkModels[0].LinkRange.Location);
            Assert.Empty(root.SubNodeModels[0].SubNodeIdentifiers);
            // Root r, t and i: three nodes.
            Assert.Equal(3, copy.GetNodesCount());
        }

        [Fact]
        public void IsDifferentReportsNameTypeAndChildChanges()
        {
            // A factory, so each call gives a fresh map with equal contents.
            Func<MapModel> map = () => new MapModel { Name = "Map", FileType = MMMapType.Item, ChildsIdentifiers = new ObservableCollection<string> { "a", "b" } };
            var other = map();
            Assert.False(map().IsDifferent(other));
            other.Name = "Other";
            Assert.True(map().IsDifferent(other));
            other = map();
            // Moving a to the end gives b, a: the same ids in another order count as a difference.
            other.ChildsIdentifiers.Move(0, 1);
            Assert.True(map().IsDifferent(other));
        }

        [Fact]
        public void FormulaItemKeyFollowsItsSourceName()
        {
            // Per these asserts, the letters pick the category (template to latex_template, greek
            // to latex_keyword), and the number is padded to two digits: 3 gives 03, 12 stays 12.
            var item = new FormulaItemModel { SourceName = "template3" };
            Assert.Equal("latex_template_03DrawingImage", item.LatexResourceKey);
            item.SourceName = "greek4";
            Assert.Equal("latex_keyword_04DrawingImage", item.LatexResourceKey);
            item.SourceName = "greek12";
            Assert.Equal("latex_keyword_12DrawingImage", item.LatexResourceKey);
            Assert.Null(new FormulaItemModel { SourceName = null }.LatexResourceKey);
        }

        [Fact]
        public void LabelNodesConvertToNormalAndBack()
        {
            var root = SampleMap().RootNodeModel;
            // Only t is a Label, so only t is changed and returned, and a second call finds
            // nothing left.
            var changed = root.ConvertAllLabelToNormalNode();
            Assert.Equal(new[] { "t" }, changed.Select(n => n.Identifier));
            Assert.Equal(MMNodeType.Normal, changed[0].NodeType);
            Assert.Empty(root.ConvertAllLabelToNormalNode());
            // Rollback returns the same node object and restores Label; a second rollback has
            // nothing to undo.
            Assert.Same(changed[0], root.RollBackLabelToNormalNodeConvert().Single());
            Assert.Equal(MMNodeType.Label, changed[0].NodeType);
            Assert.Empty(root.RollBackLabelToNormalNodeConvert());
        }

        [Fact]
        public void SaveImageWritesMissingImageFilesOfTheCopy()
        {
            // NewDataRoot gives a fresh data folder, so no image file from another test can be
            // there.
            var folder = TestFolders.NewDataRoot() + "Images";
            var map = SampleMap();
            var image = map.RootNodeModel.SubNodeModels[1];
            image.ContentImage = new byte[] { 1, 2, 3 };
            // Saving from the copy writes i's bytes 1,2,3 to the file named by its id under the
            // new Images folder.
            map.CopyInstance().SaveImage();
            var file = global::Business.LocalConfigHelper.GetImageNodeResFile("i");
            Assert.Equal(new byte[] { 1, 2, 3 }, System.IO.File.ReadAllBytes(file));
            Assert.StartsWith(folder, file);
            // An existing file is not overwritten: it keeps 1,2,3 although the model now holds 9.
            image.ContentImage = new byte[] { 9 };
            map.SaveImage();
            Assert.Equal(new byte[] { 1, 2, 3 }, System.IO.File.ReadAllBytes(file));
        }

        [Fact]
        public void PasteBoardKeepsNodesByIdAndReplacesMaps()
        {
            // The default board is shared, so it is cleared first.
            var board = PasteBoard.DefaultPasteBoard();
            board.ClearNodeModel();
            var a = new NodeModel();
            board.AddNodeModels(new List<NodeModel> { a });
            // The copy of a has a's id and is skipped, so only the new node joins: two entries,
            // with a still first.
            board.AddNodeModels(new List<NodeModel> { a.CopyInstance(), new NodeModel() });
            Assert.Equal(2, board.pasteNodeModels.Count);
            Assert.Same(a, board.pasteNodeModels[0]);
            Assert.Equal(CurrentVaildPasteType.Custom, board.VaildPasteType);
            var map = new MapModel();
            board.AddMapModels(new List<MapModel> { new MapModel() });
            // Each AddMapModels replaces the map list, so only the last map remains, and
            // ClearNodeModel leaves it alone.
            board.AddMapModels(new List<MapModel> { map });
            board.ClearNodeModel();
            Assert.Same(map, board.pasteMapModels.Single());
            Assert.Empty(board.pasteNodeModels);
            // Once the nodes are cleared, the board reports System again.
            Assert.Equal(CurrentVaildPasteType.System, PasteBoard.DefaultPasteBoard().VaildPasteType);
        }
    }
}
