/*
 * Turns a download of workspaces, maps and nodes into business models and stores them in the local
 * or cloud-client database. Both save methods convert every record with ToModel, move any stored
 * workspace with a matching identifier into the local recycle store, then save workspaces, maps
 * and nodes through DataInstanceManager.DataTransactionChangeAction on a background task. SaveData
 * also deletes the replaced workspaces' old maps and nodes first, clears modification snapshots
 * for local saves and links the saved models with RebuildRelationship. Failures are published as
 * tracked messages on the event aggregator instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Business.BusinessModel.Extension;

namespace Business.JsonData;


/// <summary>
/// Fields are filled from a download response; the three lists may be null, and the save methods
/// read a null list as empty.
/// </summary>
public class DownloadModel
{
    public string state { get; set; }
    public string token { get; set; }
    public string userId { get; set; }
    public string email { get; set; }

    public List<ServerSpaceModel> tworkspaces { get; set; }
    public List<ServerMapModel> tfiles { get; set; }
    public List<ServerNodeModel> tnodes  { get; set; }
    /// <summary>
    /// Converts each workspace with BusinessToJsonExtension.ToModel in list order; a null or empty
    /// list gives an empty list. Maps and nodes are not converted or linked, and no database is
    /// touched.
    /// </summary>
    public List<BusinessModel.WorkSpaceModel> GetSpaceModel()
    {
        var result = new List<BusinessModel.WorkSpaceModel>();
        if (tworkspaces != null && tworkspaces.Count > 0)
            foreach (var p in tworkspaces)
            {
                result.Add(BusinessModel.Extension.BusinessToJsonExtension.ToModel(p));
            }
        return result;
    }
    /// <summary>
    /// Saves the same data as SaveData but does not rebuild links, and returns whether the save
    /// succeeded. Any exception is published as a tracked message instead of being thrown.
    /// </summary>
    public async Task<bool> SaveToDatabase(Business.Enum.ClientType clientType)
    {
        try
        {
            // Conversion and database work run on the thread pool; an exception thrown inside,
            // including the one for a failed save, surfaces at the await and reaches the catch
            // below.
            await Task.Run(() =>
            {
                // Only the case where both of these are null returns early. An absent list, for
                // example tnodes of a download without nodes, is taken as empty.
                if (this.tworkspaces == null && this.tfiles == null)
                    return;
                // The target store is CloudClient only for the Cloud client type; every other type
                // writes to Local.
                var databaseType = DAL.DatabaseType.Local;
                if (clientType == Business.Enum.ClientType.Cloud)
                {
                    databaseType = DAL.DatabaseType.CloudClient;
                }
                var workSpaceRepository = new BusinessModel.Repository.WorkSpaceRepository(databaseType);
                var mapRepository = new BusinessModel.Repository.MapRepository(databaseType);
                var nodeRepository = new BusinessModel.Repository.NodeRepository(databaseType);
                List<BusinessModel.NodeModel> nodeModels = new List<BusinessModel.NodeModel>();
                List<BusinessModel.MapModel> mapModels = new List<BusinessModel.MapModel>();
                List<BusinessModel.WorkSpaceModel> spaceModels = new List<BusinessModel.WorkSpaceModel>();
                foreach (var space in this.tworkspaces ?? new List<ServerSpaceModel>())
                {
                    spaceModels.Add(space.ToModel());
                }
                foreach (var file in this.tfiles ?? new List<ServerMapModel>())
                {
                    mapModels.Add(file.ToModel());
                }
                foreach (var node in this.tnodes ?? new List<ServerNodeModel>())
                {
                    nodeModels.Add(node.ToModel());
                }

                //Before downloading, delete local and unsuccessfully uploaded or downloaded data.

                List<BusinessModel.WorkSpaceModel> localWorkspaceModels = new List<BusinessModel.WorkSpaceModel>();
                foreach (var project in spaceModels)
                {
                    // Each downloaded workspace identifier is looked up in the target store; for
                    // example, a download of three workspaces of which one is already stored
                    // recycles just that one.
                    var localWorkspace = workSpaceRepository.GetWorkSpaceModel(project.identifier, false);
                    if (localWorkspace != null)
                    {
                        localWorkspaceModels.Add(localWorkspace);
                    }
                }
                //Recycle unable sync data
                if(localWorkspaceModels.Count>0)
                {
                    // The recycle step always uses the LocalRecycle store with its own transaction
                    // manager, whatever databaseType is, and runs before any downloaded data is
                    // saved.
                    var manager = new DAL.TransactionManager(DAL.DatabaseType.LocalRecycle);
                    var recycleRepository = new BusinessModel.Repository.RecycleRepository(DAL.DatabaseType.LocalRecycle);
                    manager.ExecuteTransaction(() =>
                    {
                        foreach (var item in localWorkspaceModels)
                        {
                            recycleRepository.RecycleData(item);
                        }
                    });
                }
                // Workspaces are saved first, then maps, then nodes, all inside one change
                // transaction.
                // A failed save is reported through the callback and thrown here, so the catch below
                // publishes it.
                var saved = true;
                // saved starts true, so the save counts as successful unless the callback reports
                // false.
                BusinessModel.DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    workSpaceRepository.SaveToDatabase(spaceModels, true);
                    mapRepository.SaveToDatabase(mapModels, true);
                    nodeRepository.SaveToDatabase(nodeModels, true);
                }, success => saved = success);
                if (!saved)
                    throw new InvalidOperationException("downloaded data not saved");
                
            });
            // Also reached after the early return, so a download whose workspace and file lists
            // are both null returns true with nothing saved.
            return true;
        }
        catch (Exception e)
        {
            var track = new Infrastucture.EventNames.TrackedMessage("downloaded data save error ！",Infrastucture.EventNames.MessageType.Exception,e);
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(track);
        }
        // Reached only after the catch has published the error.
        return false;
    }
    
    /// <summary>
    /// Saves the download and returns the linked workspaces. On failure it publishes the error and
    /// returns null.
    /// </summary>
    public async Task<List<BusinessModel.WorkSpaceModel>> SaveData(Business.Enum.ClientType clientType)
    {
        try
        {
            // result is the linked workspace list built inside the task.
            var result = await Task.Run(() =>
            {
                // Same early return as SaveToDatabase, and an absent list is taken as empty.
                if (this.tworkspaces == null && this.tfiles == null)
                    return new List<BusinessModel.WorkSpaceModel>();
                var databaseType = DAL.DatabaseType.Local;
                if (clientType == Business.Enum.ClientType.Cloud)
                {
                    databaseType = DAL.DatabaseType.CloudClient;
                }
                var workSpaceRepository = new BusinessModel.Repository.WorkSpaceRepository(databaseType);
                var mapRepository = new BusinessModel.Repository.MapRepository(databaseType);
                var nodeRepository = new BusinessModel.Repository.NodeRepository(databaseType);
                List<BusinessModel.NodeModel> nodeModels = new List<BusinessModel.NodeModel>();
                List<BusinessModel.MapModel> mapModels = new List<BusinessModel.MapModel>();
                List<BusinessModel.WorkSpaceModel> spaceModels = new List<BusinessModel.WorkSpaceModel>();
                foreach (var space in this.tworkspaces ?? new List<ServerSpaceModel>())
                {
                    spaceModels.Add(space.ToModel());
                }
                foreach (var file in this.tfiles ?? new List<ServerMapModel>())
                {
                    mapModels.Add(file.ToModel());
                }
                foreach (var node in this.tnodes ?? new List<ServerNodeModel>())
                {
                    nodeModels.Add(node.ToModel());
                }

                //Before downloading, delete local and unsuccessfully uploaded or downloaded data.

                List<BusinessModel.WorkSpaceModel> localWorkspaceModels = new List<BusinessModel.WorkSpaceModel>();
                foreach (var project in spaceModels)
                {
                    var localWorkspace = workSpaceRepository.GetWorkSpaceModel(project.identifier, false);
                    if (localWorkspace != null)
                    {
                        localWorkspaceModels.Add(localWorkspace);
                    }
                }
                //Recycle unable sync data
                if(localWorkspaceModels.Count>0)
                {
                    var manager = new DAL.TransactionManager(DAL.DatabaseType.LocalRecycle);
                    var recycleRepository = new BusinessModel.Repository.RecycleRepository(DAL.DatabaseType.LocalRecycle);
                    manager.ExecuteTransaction(() =>
                    {
                        foreach (var item in localWorkspaceModels)
                        {
                            recycleRepository.RecycleData(item);
                        }
                    });
                }
                // A failed save is reported through the callback and thrown here, so the catch below
                // publishes it. The saves are one transaction on the store; the replaced workspaces'
                // old maps and nodes are deleted first, so only the downloaded ones stay.
                var saved = true;
                BusinessModel.DataInstanceManager.DataTransactionChangeAction(() => new DAL.TransactionManager(databaseType).ExecuteTransaction(() =>
                {
                    // Each recycled workspace gets one Delete change marked FromCloud: its maps
                    // are removed by workspace identifier, along with the nodes of the maps that
                    // GetAllChildrenMapModels returns for it. Those maps are read before the saves
                    // below, so they come from the stored tree, not from the download.
                    foreach (var local in localWorkspaceModels)
                        BusinessModel.Sync.ORMDataManager.Change(databaseType, new BusinessModel.DataInfo { DataType = BusinessModel.DataInfoType.Delete,
                            DeleteMapBySpaceIDs = { local.identifier }, DeleteNodeByMapIDs = mapRepository.GetAllChildrenMapModels(local).Select(p => p.Identifier).ToList(), FromCloud = true });
                    workSpaceRepository.SaveToDatabase(spaceModels, true);
                    mapRepository.SaveToDatabase(mapModels, true);
                    nodeRepository.SaveToDatabase(nodeModels, true);
                }), success => saved = success);
                if (!saved)
                    throw new InvalidOperationException("downloaded data not saved");
                // The downloaded maps replace the local ones, so their modification snapshots are dropped.
                if (databaseType == DAL.DatabaseType.Local)
                    mapModels.ForEach(FileModifyCheck.FileModifyCheckManager.GetInstance().RemoveNodesFromModifiedCheckPool);
                // Linking runs only after a successful save and works on the in-memory models;
                // with the non-null lists built here it returns spaceModels itself.
                spaceModels = RebuildRelationship(spaceModels, mapModels, nodeModels);
                return spaceModels;
            });
            return result;
        }
        catch (Exception e)
        {
            var track = new Infrastucture.EventNames.TrackedMessage("downloaded data save error ！",Infrastucture.EventNames.MessageType.Exception,e);
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(track);
        }

        // null means the save failed and the error was already published, so callers must check
        // for it before using the list.
        return null;
    }

    /// <summary>
    /// Middle Solution
    /// </summary>
    public List<BusinessModel.WorkSpaceModel> RebuildRelationship(List<BusinessModel.WorkSpaceModel> projects,
        List<BusinessModel.MapModel> maps,
        List<BusinessModel.NodeModel> nodes)
    {
        if (projects == null)
        {
            return null;
        }

        if (maps == null)
        {
            return null;
        }

        // Lookups use List.Find with Equals on Identifier, so the first item with a matching
        // identifier wins and an identifier with no match is skipped. Each lookup scans the whole
        // list, so cost grows with the square of the count.
        foreach (var node in nodes)
        {
            if (node != null && node.SubNodeIdentifiers != null)
                foreach (var subID in node.SubNodeIdentifiers)
                {
                    var subNode = nodes.Find(s => s.Identifier.Equals(subID));
                    if (subNode != null)
                    {
                        // Links both ways: the parent gains the child and the child records its
                        // parent.
                        node.SubNodeModels.Add(subNode);
                        subNode.ParentNodeModel = node;
                    }
                }
            if (node.ContentMapIdentifiers != null)
                foreach (var contentID in node.ContentMapIdentifiers)
                {
                    // Content identifiers are searched among maps, not nodes; a found map records
                    // this node as its source.
                    var subNode = maps.Find(s => s.Identifier.Equals(contentID));
                    if (subNode != null)
                    {
                        node.ContentMapModels.Add(subNode);
                        subNode.SourceNodeModel = node;
                    }
                }
        }

        foreach (var map in maps)
        {
            if (map != null && map.ChildsIdentifiers != null)
                foreach (var childID in map.ChildsIdentifiers)
                {
                    // Child identifiers resolve only to maps in the same list; for example, a map
                    // listing two child IDs of which one is present gains one child.
                    var subMap = maps.Find(s => s.Identifier.Equals(childID));
                    if (subMap != null)
                    {
                        map.ChildFileModels.Add(subMap);
                        subMap.ParentFileModel = map;
                    }
                }

            // A map whose root identifier matches no node gets a new Root-type node named after
            // the map, or a fixed default label when the name is null. That node is attached to
            // the map only and is not added to nodes.
            if (!string.IsNullOrEmpty(map.RootNodeIdentifier))
            {
                var rootNode = nodes.Find(s => s.Identifier.Equals(map.RootNodeIdentifier));
                if (rootNode == null)
                {
                    rootNode = new BusinessModel.NodeModel();
                    rootNode.NodeString = (map.Name != null ? map.Name : "中心节点");
                    rootNode.NodeType = Business.Enum.MMNodeType.Root;
                }
                rootNode.MapModel = map;
                map.RootNodeModel = rootNode;
            }
        }

        //ignore empty parent

        var rootmaps = maps.FindAll(p =>

            string.IsNullOrEmpty(p.ParentIdentifier));


        // A workspace whose rootFileIdentifier is empty or matches no map keeps rootFileModel
        // unset.
        foreach (var project in projects)
        {
            if (project != null)
            {
                if (!string.IsNullOrEmpty(project.rootFileIdentifier))
                {
                    var rootMap = maps.Find(s => s.Identifier.Equals(project.rootFileIdentifier));
                    if (rootMap != null)
                    {
                        rootMap.WorkSpaceModel = project;
                        project.rootFileModel = rootMap;
                    }
                }
            }
        }

        // The same list that was passed in is returned, now linked.
        return projects;
    }

}
