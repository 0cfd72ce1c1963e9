/*
 * Exercises the local data layer end to end: repositories build workspaces, maps and nodes in
 * memory, DataInstanceManager transactions save them, and the tests read them back through new
 * repository instances or raw SQLite connections. Writes on the test thread are queued as
 * background tasks, so the tests call Flush before reading the store. Most tests start from a new
 * data root via TestFolders.NewDataRoot. Failure cases add SQLite triggers that abort or ignore
 * inserts, then check that the save reports the failure and the stores keep their earlier
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.BusinessModel.Sync;
using Business.Enum;
using Business.FileModifyCheck;
using Business.JsonData;
using DAL;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MindNet.Tests.Data
{
    public class DataLayerTests
    {
        /// <summary>
        /// Repositories over the Local database; xUnit creates a new instance of the class for each
        /// test, so these are not shared between tests.
        /// </summary>
        private readonly MapRepository maps = new MapRepository(DatabaseType.Local);
        private readonly NodeRepository nodes = new NodeRepository(DatabaseType.Local);

        /// <summary>
        /// A workspace whose root folder holds one map: root node with children a, b and b's child c.
        /// </summary>
        internal static WorkSpaceModel NewWorkSpace(string name, out MapModel map)
        {
            // Builds the tree folder, then map, then root node with children a and b, and c under
            // b; the folder is a Group map and the map an Item.
            var workSpace = new WorkSpaceModel { identifier = Guid.NewGuid().ToString(), name = name };
            var folder = new MapModel { Name = "folder", FileType = MMMapType.Group, WorkSpaceIdentifier = workSpace.identifier, WorkSpaceModel = workSpace };
            // Both the folder's id and the object are set on the workspace, so it refers to its
            // root folder either way.
            workSpace.rootFileIdentifier = folder.Identifier;
            workSpace.rootFileModel = folder;
            map = new MapModel { Name = "map", FileType = MMMapType.Item };
            new MapRepository(DatabaseType.Local).AddSubModel(map, false, folder);
            var root = new NodeModel { NodeString = "root", NodeType = MMNodeType.Root, MapModel = map, MapIdentifier = map.Identifier };
            map.RootNodeModel = root;
            map.RootNodeIdentifier = root.Identifier;
            var nodeRepository = new NodeRepository(DatabaseType.Local);
            // Children go in through the repository with a null index, a before b, which is the
            // order the loaded tree is expected to show.
            nodeRepository.AddSubModel(new NodeModel { NodeString = "a" }, null, false, root);
            var b = new NodeModel { NodeString = "b" };
            nodeRepository.AddSubModel(b, null, false, root);
            nodeRepository.AddSubModel(new NodeModel { NodeString = "c" }, null, false, b);
            return workSpace;
        }

        /// <summary>
        /// Saves the workspace and its map tree in one transaction action, records the action's
        /// outcome through the callback, then waits for the queued writes; false means the action
        /// failed.
        /// </summary>
        private static bool Save(WorkSpaceModel workSpace)
        {
            bool saved = false;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(new List<WorkSpaceModel> { workSpace });
                new MapRepository(DatabaseType.Local).SaveData(workSpace.rootFileModel);
            }, ok => saved = ok);
            Flush();
            return saved;
        }

        /// <summary>
        /// On the main thread the local writes run as background tasks, one after another: waits for those queued so far.
        /// </summary>
        internal static void Flush()
        {
            // Queues a no-op task behind the pending writes; as tasks run one after another, its
            // callback fires only after the earlier writes, and the wait is capped at 10 seconds.
            using (var done = new ManualResetEventSlim())
            {
                ORMDataManager.GetInstance().RunTask(ok => done.Set(), () => { });
                Assert.True(done.Wait(10000));
            }
        }

        private static NodeModel Node(MapModel map, string text)
        {
            // Finds a node by its text; First throws if none matches, and the texts in the built
            // tree are unique.
            return map.GetNodeModels().First(p => p.NodeString == text);
        }

        [Fact]
        public void WorkSpaceTreeSavedAndLoadedBack()
        {
            TestFolders.NewDataRoot();
            var workSpace = NewWorkSpace("w", out var map);
            var sub = new MapModel { Name = "sub", FileType = MMMapType.Item };
            // In one action the sub map becomes content of node a and a sub model of the map, so
            // both links are saved with the workspace.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                nodes.AddContentMapModel(sub, Node(map, "a"));
                maps.AddSubModel(sub, true, map);
            });
            Assert.True(Save(workSpace));

            List<WorkSpaceModel> loaded = null;
            // The next lines read the list at once, so the test relies on the callback having run
            // before this call returns.
            DataInstanceManager.GetInstance().InitDataFromDataBase(list => loaded = list);
            var space = Assert.Single(loaded);
            Assert.Equal("w", space.name);
            var folder = space.rootFileModel;
            Assert.Equal(MMMapType.Group, folder.FileType);
            var loadedMap = Assert.Single(folder.ChildFileModels);
            // Assert.Same checks that back references are rebuilt as the very objects loaded, not
            // as copies.
            Assert.Same(folder, loadedMap.ParentFileModel);
            Assert.Same(space, loadedMap.WorkSpaceModel);
            var root = loadedMap.RootNodeModel;
            Assert.Equal(new[] { "a", "b" }, root.SubNodeModels.Select(p => p.NodeString));
            var c = Assert.Single(root.SubNodeModels[1].SubNodeModels);
            Assert.Equal("c", c.NodeString);
            Assert.Same(root.SubNodeModels[1], c.ParentNodeModel);
            Assert.Same(loadedMap, c.MapModel);
            // The content map of node a comes back with the loaded map as its parent.
            var loadedSub = Assert.Single(root.SubNodeModels[0].ContentMapModels);
            Assert.Equal("sub", loadedSub.Name);
            Assert.Same(loadedMap, loadedSub.ParentFileModel);
            // a map without children is stored as "" and must come back with no child id
            Assert.Empty(loadedSub.ChildsIdentifiers);
        }

        [Fact]
        public async Task DownloadReplacesLocalWorkSpaceAndRecyclesTheOldOne()
        {
            TestFolders.NewDataRoot();
            var old = NewWorkSpace("old", out var oldMap);
            Assert.True(Save(old));
            // The server copy keeps the old workspace's id but renames it; folder f1 lists m1 as a
            // child, map m1 has root n1, and n1 has the single child n2 with text "x", the id
            // lists being JSON string arrays; type is 0 for the folder and 1 for the map.
            var download = new DownloadModel
            {
                tworkspaces = new List<ServerSpaceModel> { new ServerSpaceModel { identifier = old.identifier, name = "new", rootFileIdentifier = "f1" } },
                tfiles = new List<ServerMapModel>
                {
                    new ServerMapModel { identifier = "f1", type = 0, childsIdentifiers = "[\"m1\"]", workSpaceIdentifier = old.identifier },
                    new ServerMapModel { identifier = "m1", type = 1, parentIdentifier = "f1", rootNodeIdentifier = "n1", workSpaceIdentifier = old.identifier }
                },
                tnodes = new List<ServerNodeModel>
                {
                    new ServerNodeModel { identifier = "n1", mapIdentifier = "m1", nodeString = "r", subNodeIdentifiers = "[\"n2\"]" },
                    new ServerNodeModel { identifier = "n2", parentIdentifier = "n1", mapIdentifier = "m1", nodeString = "x" }
                }
            };

            // a snapshot taken before the download no longer applies to the downloaded map
            var before = new NodeModel { Identifier = "n2", NodeString = "y" };
            // Registers a snapshot of n2 with text "y" under map m1 before the download; the check
            // after the save must report None, so this stale snapshot does not count as an edit to
            // "x".
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(new MapModel { Identifier = "m1" }, new List<NodeModel> { before });

            // SaveData returns the saved workspaces, here exactly one.
            var saved = Assert.Single(await download.SaveData(ClientType.Teacher));
            var savedMap = saved.rootFileModel.ChildFileModels.Single();
            Assert.Equal("x", savedMap.RootNodeModel.SubNodeModels.Single().NodeString);
            FileModifyCheckManager.GetInstance().CheckFileModifyState(savedMap, DatabaseType.Local);
            Assert.Equal(ModifyPriority.None, savedMap.ModifyPriority);

            // The local store now holds the downloaded name and content under the old id.
            var local = new WorkSpaceRepository(DatabaseType.Local).GetWorkSpaceModel(old.identifier, false);
            Assert.Equal("new", local.name);
            Assert.Equal("x", local.rootFileModel.ChildFileModels.Single().RootNodeModel.SubNodeModels.Single().NodeString);
            // the old maps and their nodes are gone from the store
            Assert.Equal(new[] { "f1", "m1" }, maps.GetAllChildrenMapModels(local).Select(p => p.Identifier).OrderBy(p => p));
            Assert.Empty(nodes.GetNodeModelsByMap(oldMap));
            // The replaced workspace, with its children a and b, is now readable from the
            // LocalRecycle store.
            var recycled = new WorkSpaceRepository(DatabaseType.LocalRecycle).GetWorkSpaceModel(old.identifier, false);
            Assert.Equal("old", recycled.name);
            Assert.Equal(new[] { "a", "b" }, recycled.rootFileModel.ChildFileModels.Single().RootNodeModel.SubNodeModels.Select(p => p.NodeString));

            // a download whose workspace holds only a folder comes without a node list
            download = new DownloadModel
            {
                tworkspaces = new List<ServerSpaceModel> { new ServerSpaceModel { identifier = "w2", name = "empty", rootFileIdentifier = "f2" } },
                tfiles = new List<ServerMapModel> { new ServerMapModel { identifier = "f2", type = 0, workSpaceIdentifier = "w2" } }
            };
            // With tnodes left null the save still succeeds and returns the workspace with folder
            // f2 as its root.
            Assert.Equal("f2", Assert.Single(await download.SaveData(ClientType.Teacher)).rootFileModel.Identifier);
            Assert.Equal("empty", new WorkSpaceRepository(DatabaseType.Local).GetWorkSpaceModel("w2", false).name);
        }

        [Fact]
        public async Task FailedSavesLeaveTheStoresAsTheyWere()
        {
            var rootFolder = TestFolders.NewDataRoot();
            var workSpace = NewWorkSpace("old", out var map);
            Assert.True(Save(workSpace));
            var spaces = new WorkSpaceRepository(DatabaseType.Local);

            bool? result = null;
            // The action saves a rename and then throws, so the callback receives false and the
            // rename must not reach the store.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                workSpace.name = "renamed";
                spaces.SaveToDatabase(new List<WorkSpaceModel> { workSpace });
                throw new InvalidOperationException();
            }, ok => result = ok);
            Assert.False(result);
            // A later node save followed by Flush ensures the queue has run past the failed action
            // before the name is read.
            nodes.SaveToDatabase(map.RootNodeModel);
            Flush();
            Assert.Equal("old", spaces.GetWorkSpaceModel(workSpace.identifier, true).name);

            // ExecuteTransaction lets the action's exception escape, and the recycle write inside
            // it must not remain, leaving LocalRecycle empty.
            Assert.Throws<InvalidOperationException>(() => new TransactionManager(DatabaseType.LocalRecycle).ExecuteTransaction(() =>
            {
                new RecycleRepository(DatabaseType.LocalRecycle).RecycleData(workSpace);
                throw new InvalidOperationException();
            }));
            Assert.Empty(new WorkSpaceRepository(DatabaseType.LocalRecycle).GetAll());

            // a download whose nodes the store (local or cloud view) cannot take: nothing of it is written and the save reports its failure
            var cloudSpaces = new WorkSpaceRepository(DatabaseType.CloudClient);
            // The cloud store is queried once before the triggers are created.
            cloudSpaces.GetAll();
            foreach (var store in new[] { "userdata", "tempData" })
                using (var connection = new SqliteConnection("Data Source=" + rootFolder + store + ".sqlite;Pooling=False"))
                {
                    connection.Open();
                    // A BEFORE INSERT trigger with RAISE(ABORT) makes every insert into NodeTable
                    // fail in both files; Pooling=False makes disposing the connection close the
                    // file.
                    new SqliteCommand("CREATE TRIGGER refuse BEFORE INSERT ON NodeTable BEGIN SELECT RAISE(ABORT, 'refused'); END", connection).ExecuteNonQuery();
                }
            // The download's only node must be inserted, so the trigger makes the whole save fail.
            var download = new DownloadModel
            {
                tworkspaces = new List<ServerSpaceModel> { new ServerSpaceModel { identifier = workSpace.identifier, name = "new" } },
                tfiles = new List<ServerMapModel>(),
                tnodes = new List<ServerNodeModel> { new ServerNodeModel { identifier = "n1", nodeString = "x" } }
            };
            // A failed save returns null, and the local workspace keeps the name "old".
            Assert.Null(await download.SaveData(ClientType.Teacher));
            Assert.Equal("old", spaces.GetWorkSpaceModel(workSpace.identifier, true).name);
            // The same download saved as Cloud also fails and leaves the cloud view empty.
            Assert.Null(await download.SaveData(ClientType.Cloud));
            Assert.Empty(cloudSpaces.GetAll());
        }

        [Fact]
        public void TransactionHoldsItsSavesUntilItEndsAndAFailedActionDropsOnlyItsOwn()
        {
            TestFolders.NewDataRoot();
            var workSpace = NewWorkSpace("old", out var map);
            Assert.True(Save(workSpace));
            var spaces = new WorkSpaceRepository(DatabaseType.Local);

            bool? result = null;
            // Between BeginTransaction and EndTransaction saves are held: after Flush the store
            // still has "old".
            DataInstanceManager.BeginTransaction();
            try
            {
                workSpace.name = "renamed";
                DataInstanceManager.DataTransactionChangeAction(() => spaces.SaveToDatabase(new List<WorkSpaceModel> { workSpace }));
                Flush();
                Assert.Equal("old", spaces.GetWorkSpaceModel(workSpace.identifier, true).name);
                // This action fails, so only its own node save is dropped, while the rename queued
                // earlier in the transaction is still written when it ends.
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    nodes.SaveToDatabase(new NodeModel { NodeString = "x", MapIdentifier = map.Identifier });
                    throw new InvalidOperationException();
                }, ok => result = ok);
            }
            finally
            {
                DataInstanceManager.EndTransaction();
            }
            Flush();
            Assert.False(result);
            Assert.Equal("renamed", spaces.GetWorkSpaceModel(workSpace.identifier, true).name);
            // Four nodes means root, a, b and c; the node "x" from the failed action was not
            // stored.
            Assert.Equal(4, nodes.GetNodeModelsByMap(new MapModel { Identifier = map.Identifier }).Count);
        }

        [Fact]
        public void DeletingAMapRemovesItsNodes()
        {
            TestFolders.NewDataRoot();
            var workSpace = NewWorkSpace("w", out var map);
            var sub = new MapModel { Name = "sub", FileType = MMMapType.Item };
            // The sub map gets its own root s and child t, which the count of 2 below checks.
            var subRoot = new NodeModel { NodeString = "s", MapModel = sub, MapIdentifier = sub.Identifier };
            sub.RootNodeModel = subRoot;
            sub.RootNodeIdentifier = subRoot.Identifier;
            nodes.AddSubModel(new NodeModel { NodeString = "t" }, null, false, subRoot);
            nodes.AddContentMapModel(sub, Node(map, "a"));
            maps.AddSubModel(sub, false, map);
            Assert.True(Save(workSpace));
            Assert.Equal(2, nodes.GetNodeModelsByMap(sub).Count);

            // Unlinking the sub map from node a and deleting it from the map in one action removes
            // its nodes, while the map keeps its 4 and reloads with no child ids.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                nodes.RemoveContentMapModel(sub, Node(map, "a"));
                maps.DeleteSubModel(sub, true, false, map);
            });
            Flush();

            Assert.Empty(nodes.GetNodeModelsByMap(sub));
            Assert.DoesNotContain(maps.GetAllChildrenMapModels(workSpace), p => p.Identifier == sub.Identifier);
            Assert.Equal(4, nodes.GetNodeModelsByMap(map).Count);
            var loaded = new WorkSpaceRepository(DatabaseType.Local).GetWorkSpaceModel(workSpace.identifier, false);
            Assert.Empty(loaded.rootFileModel.ChildFileModels.Single().ChildsIdentifiers);
        }

        [Fact]
        public void LostChildIsHookedBackAndStoredBeforeTheCallback()
        {
            TestFolders.NewDataRoot();
            var workSpace = NewWorkSpace("w", out var map);
            var b = Node(map, "b");
            var c = b.SubNodeModels.Single();
            // Clearing b's child id list while c stays in its SubNodeModels leaves c lost in the
            // saved data.
            b.SubNodeIdentifiers.Clear();
            Assert.True(Save(workSpace));

            // as the map's retrieval does it: inside a transaction, which does not hold the repair back
            bool? stored = null;
            // FindLostNodeById runs inside a transaction, and its callback reads the store, so the
            // repair must be written before the callback even though the transaction is still
            // open.
            DataInstanceManager.BeginTransaction();
            nodes.FindLostNodeById(b.Identifier, ok => stored = ok && nodes.GetNodeModelsByMap(new MapModel { Identifier = map.Identifier })
                .Single(p => p.Identifier == b.Identifier).SubNodeIdentifiers.Contains(c.Identifier));
            Flush();
            DataInstanceManager.EndTransaction();
            Assert.True(stored);
            // Once repaired, b has no lost child, so a second search reports false.
            nodes.FindLostNodeById(b.Identifier, ok => stored = ok);
            Assert.False(stored);
        }

        [Fact]
        public void CopiedBranchHasNoParentAndLeavesTheSourceInPlace()
        {
            // No data root and no save: this test works on the in-memory tree only.
            NewWorkSpace("w", out var map);
            var b = Node(map, "b");
            // The copy of b has neither a parent object nor a parent id; adding it under a leaves
            // b in the root's child list.
            var copy = nodes.CopyNodeModel(b);
            Assert.True(copy.ParentNodeModel == null && copy.ParentIdentifier == null);
            nodes.AddSubModel(copy, null, false, Node(map, "a"));
            Assert.Contains(b.Identifier, map.RootNodeModel.SubNodeIdentifiers);
        }

        [Fact]
        public void RootChildGoesToTheSideAndPlaceItsIndexNames()
        {
            NewWorkSpace("w", out var map);
            var root = map.RootNodeModel;
            var a = Node(map, "a");
            var b = Node(map, "b");
            // a starts on the right and b on the left. With index (0, -1, 0) a leaves the right
            // list and is placed first on the left, giving left [a, b] and right []; with (-1, 0,
            // 1) b moves to the right, giving left [a] and right [b].
            root.RightNodeIDs.Add(a.Identifier);
            root.LeftNodeIDs.Add(b.Identifier);
            nodes.AddSubModel(a, new NodeIndex(0, -1, 0), false, root);
            Assert.Equal(new[] { a.Identifier, b.Identifier }, root.LeftNodeIDs);
            Assert.Empty(root.RightNodeIDs);
            nodes.AddSubModel(b, new NodeIndex(-1, 0, 1), false, root);
            Assert.Equal((a.Identifier, b.Identifier), (root.LeftNodeIDs.Single(), root.RightNodeIDs.Single()));
        }

        [Fact]
        public void ModifyCheckRatesAnEditHighAndAFoldLowAndSavesIt()
        {
            TestFolders.NewDataRoot();
            var workSpace = NewWorkSpace("w", out var map);
            Assert.True(Save(workSpace));
            var checker = FileModifyCheckManager.GetInstance();
            // Reads the priority from the store rather than from the object in memory.
            Func<ModifyPriority> stored = () => maps.GetAllChildrenMapModels(workSpace).Single(p => p.Identifier == map.Identifier).ModifyPriority;

            // a fold alone is Low
            var b = Node(map, "b");
            // A snapshot of b is taken before it is folded; a fold alone rates the map Low, in
            // memory and in the store.
            checker.UpdateNodesModifyCheckPool(map, new List<NodeModel> { checker.GetPreModifiedNodeModel(b) });
            b.HideSubNode = true;
            checker.CheckFileModifyState(map, DatabaseType.Local);
            Flush();
            Assert.Equal(ModifyPriority.Low, map.ModifyPriority);
            Assert.Equal(ModifyPriority.Low, stored());

            var a = Node(map, "a");
            // A text edit of a rates the map High and also its parent folder, and the workspace
            // gets a modify time.
            checker.UpdateNodesModifyCheckPool(map, new List<NodeModel> { checker.GetPreModifiedNodeModel(a) });
            a.NodeString = "edited";
            checker.CheckFileModifyState(map, DatabaseType.Local);
            Flush();
            Assert.Equal(ModifyPriority.High, map.ModifyPriority);
            Assert.Equal(ModifyPriority.High, map.ParentFileModel.ModifyPriority);
            Assert.Equal(ModifyPriority.High, stored());
            Assert.NotNull(new WorkSpaceRepository(DatabaseType.Local).GetWorkSpaceModel(workSpace.identifier, true).ModifyTime);

            // the snapshots are kept after a check: a later fold leaves the unsent edit High
            var c = Node(map, "c");
            // The snapshot of a is still kept, so folding c afterwards leaves the stored priority
            // High instead of lowering it to Low.
            checker.UpdateNodesModifyCheckPool(map, new List<NodeModel> { checker.GetPreModifiedNodeModel(c) });
            c.HideSubNode = true;
            checker.CheckFileModifyState(map, DatabaseType.Local);
            Flush();
            Assert.Equal(ModifyPriority.High, stored());
        }

        [Fact]
        public void FormulaGroupsListedInOrderAndDeletedWithTheirItems()
        {
            var rootFolder = TestFolders.NewDataRoot();
#pragma warning disable CS0618
            var groups = new FormulaGroupRepository();
            var items = new FormulaItemRepository();
#pragma warning restore CS0618
            // Groups are saved out of order; GetAll returns them by GroupIndex as g0, g1, g2, and
            // items come back by ItemIndex.
            Assert.True(groups.SaveToDatabase(new List<FormulaGroupModel>
            {
                new FormulaGroupModel { Identifier = "g2", Name = "two", GroupIndex = 2 },
                new FormulaGroupModel { Identifier = "g0", Name = "zero", GroupIndex = 0 },
                new FormulaGroupModel { Identifier = "g1", Name = "one", GroupIndex = 1 }
            }));
            Assert.True(items.SaveToDatabase(new List<FormulaItemModel>
            {
                new FormulaItemModel { Identifier = "i1", GroupIdentifier = "g1", Key = "b", ItemIndex = 1 },
                new FormulaItemModel { Identifier = "i0", GroupIdentifier = "g1", Key = "a", ItemIndex = 0 },
                new FormulaItemModel { Identifier = "i2", GroupIdentifier = "g2", Key = "c", ItemIndex = 0 }
            }));
            Assert.Equal(new[] { "g0", "g1", "g2" }, groups.GetAll().Select(p => p.Identifier));
            Assert.Equal(new[] { "a", "b" }, items.GetAllByGroupId("g1").Select(p => p.key));
            Assert.Equal("one", groups.GetModel("g1").Name);

            // Deleting group g1 also deletes its items, while g2's item stays; DeleteByGroupFile
            // on g0, which has no items, returns false.
            groups.Delete(groups.GetModel("g1"));
            Assert.Equal(new[] { "g0", "g2" }, groups.GetAll().Select(p => p.Identifier));
            Assert.Empty(items.GetAllByGroupId("g1"));
            Assert.Single(items.GetAllByGroupId("g2"));
            Assert.False(items.DeleteByGroupFile("g0"));

            // the results say whether the store took the change
            using (var connection = new SqliteConnection("Data Source=" + rootFolder + "formuladata.sqlite;Pooling=False"))
            {
                connection.Open();
                // RAISE(IGNORE) skips inserts into FormulaGroupTable without an error, so
                // SaveToDatabase must return false for the skipped row, while deleting g2's item
                // still returns true.
                new SqliteCommand("CREATE TRIGGER ignore BEFORE INSERT ON FormulaGroupTable BEGIN SELECT RAISE(IGNORE); END", connection).ExecuteNonQuery();
            }
            Assert.False(groups.SaveToDatabase(new FormulaGroupModel { Identifier = "g3" }));
            Assert.True(items.DeleteByGroupFile("g2"));
        }
    }
}
