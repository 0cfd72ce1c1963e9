/*
 * Keeps snapshots of mind-map nodes taken before an edit, and later compares the live nodes
 * against them to rate how much a map file changed. A caller builds snapshots with
 * GetPreModifiedNodeModel(s) and registers them per map through UpdateNodesModifyCheckPool. It
 * then calls CheckFileModifyState, which matches each snapshot to the live node with the same
 * Identifier and keeps the highest ModifyPriority found. It writes that rating and a timestamp
 * onto the map, spreads the state up the parent file chain, and saves every touched map in one
 * data transaction. Both pools are keyed by MapModel objects but searched by Identifier, so any
 * map object with a matching Identifier reaches the same entry. The structure region builds and
 * compares whole-map snapshots in the same way, through private members only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Model;
using Business.Enum;
using Infrastucture;
using Infrastucture.EventNames;
using Common;
using DAL;
using Newtonsoft.Json;

namespace Business.FileModifyCheck
{
    /// <summary>
    /// Holds the node pool and the map pool as instance state. Callers reach one shared object
    /// through GetInstance, so every caller sees the same snapshots.
    /// </summary>
    public class FileModifyCheckManager
    {
        /// <summary>
        /// 脑图文件节点修改检测清单
        /// </summary>
        private readonly Dictionary<MapModel, List<NodeModel>> NodeModifyInfo = new Dictionary<MapModel, List<NodeModel>>();

        /// <summary>
        /// 脑图文件结构修改检测清单
        /// </summary>
        private readonly Dictionary<MapModel, MapModel> MapModifyInfo = new Dictionary<MapModel, MapModel>();

        /// <summary>
        /// Created on the first GetInstance call and then reused for the life of the process.
        /// </summary>
        private static FileModifyCheckManager _instance;

        /// <summary>
        /// Private so that other code cannot create a second set of pools outside GetInstance.
        /// </summary>
        private FileModifyCheckManager(){}

        public static FileModifyCheckManager GetInstance()
        {
            // No lock is taken here; the first caller to find the field null creates the instance.
            if(_instance == null)
            {
                _instance = new FileModifyCheckManager();
            }
            return _instance;
        }

        #region 节点修改

        /// <summary>
        /// 更新检测文件节点的修改清单
        /// </summary>
        /// <param name="mapModel"></param>
        /// <param name="preModifiedNodes"></param>
        public void UpdateNodesModifyCheckPool(MapModel mapModel, List<NodeModel> preModifiedNodes)
        {
            // A null map is ignored, so no entry is created or changed.
            if(mapModel == null) return;

            // Matches by Identifier rather than by reference. The key found may be a different
            // MapModel object from the one passed in, and that stored object remains the key.
            MapModel map = NodeModifyInfo.Keys.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier));

            if(map != null)
            {
                List<NodeModel> preModifiedNodeModels;
                // The key came from Keys, so this lookup finds the list; the if only guards the
                // out value.
                if(NodeModifyInfo.TryGetValue(map, out preModifiedNodeModels))
                {
                    foreach (var nodeModel in preModifiedNodes)
                    {
                        // A node that already has a snapshot keeps its first one. Example: node A
                        // is snapshotted with text "x", edited, then snapshotted again with "y".
                        // The pool keeps "x", so if the text returns to "x" the node rates None.
                        if (preModifiedNodeModels.FirstOrDefault(p => p.Identifier.Equals(nodeModel.Identifier)) == null)
                        {
                            preModifiedNodeModels.Add(nodeModel);
                        }
                    }
                }
            }
            else
            {
                // A new list is built so that later changes to the caller's list do not reach the
                // pool.
                List<NodeModel> nodeModels = new List<NodeModel>();
                nodeModels.AddRange(preModifiedNodes);
                // The caller's map object becomes the key, and later lookups by Identifier find
                // it.
                NodeModifyInfo.Add(mapModel, nodeModels);
            }
        }

        /// <summary>
        /// 从修改节点的修改清单中删除一个脑图
        /// </summary>
        /// <param name="mapModel"></param>
        public void RemoveNodesFromModifiedCheckPool(MapModel mapModel)
        {
            // Drops the whole snapshot list for the map with this Identifier; if no entry matches,
            // nothing happens.
            MapModel map = NodeModifyInfo.Keys.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier));
            if(map != null)
            {
                NodeModifyInfo.Remove(map);
            }
        }

        /// <summary>
        /// 获取节点修改前的节点数据列表
        /// </summary>
        /// <param name="nodeModels"></param>
        /// <returns></returns>
        public List<NodeModel> GetPreModifiedNodeModels(List<NodeModel> nodeModels)
        {
            // Returns an empty list rather than null when the input is null.
            List<NodeModel> lstModel = new List<NodeModel>();

            if(nodeModels == null)
            {
                return lstModel;
            }
            foreach (var nodeModel in nodeModels)
            {
                // Snapshots keep the order of the input list, one per input node.
                NodeModel preModifiedNodeModel =  GetPreModifiedNodeModel(nodeModel);
                lstModel.Add(preModifiedNodeModel);
            }
            return lstModel;
        }

        /// <summary>
        /// 获取节点修改之前的节点数据
        /// </summary>
        /// <param name="nodeModel"></param>
        public void GetPreModifiedNodeModel(NodeModel nodeModel, List<NodeModel> nodeModels, bool recursively = false)
        {
            // Appends to the caller's list and returns nothing; a null node or null list makes the
            // call do nothing.
            if(nodeModel == null || nodeModels == null) return;

            NodeModel preModifiedNode = GetPreModifiedNodeModel(nodeModel);
            nodeModels.Add(preModifiedNode);

            // Walks SubNodeModels depth first, adding each parent before its children. Example:
            // root R with children A and B, where A has child C, gives R, A, C, B.
            if(recursively)
            {
                foreach (var subNodeModel in nodeModel.SubNodeModels)
                {
                    GetPreModifiedNodeModel(subNodeModel, nodeModels, recursively);
                }
            }
        }

        /// <summary>
        /// 获取节点修改之前的数据
        /// </summary>
        /// <param name="nodeModel"></param>
        public NodeModel GetPreModifiedNodeModel(NodeModel nodeModel)
        {
            // Builds a shallow snapshot. Plain fields are copied, and each collection is rebuilt
            // as a new ObservableCollection holding the same elements. Adding, removing or
            // reordering items in the live collections later does not change the snapshot.
            NodeModel preModifiedNodeModel = new NodeModel();
            preModifiedNodeModel.Identifier = nodeModel.Identifier;
            preModifiedNodeModel.ParentIdentifier = nodeModel.ParentIdentifier;
            // The parent node object is shared, not rebuilt; the comparison only reads its
            // Identifier.
            preModifiedNodeModel.ParentNodeModel = nodeModel.ParentNodeModel;
            preModifiedNodeModel.HideSubNode = nodeModel.HideSubNode;
            preModifiedNodeModel.NodeString = nodeModel.NodeString;
            preModifiedNodeModel.Alignment = nodeModel.Alignment;
            preModifiedNodeModel.FontName = nodeModel.FontName;
            preModifiedNodeModel.FontSize = nodeModel.FontSize;
            preModifiedNodeModel.FontStyle = nodeModel.FontStyle;
            preModifiedNodeModel.TextColor = nodeModel.TextColor;
            preModifiedNodeModel.BorderColor = nodeModel.BorderColor;
            preModifiedNodeModel.ContentColor = nodeModel.ContentColor;
            // Rebuilds the pair from the same Key and Value.
            preModifiedNodeModel.ImageSize = new KeyValuePair<int, int>(nodeModel.ImageSize.Key, nodeModel.ImageSize.Value);

            // When the source dictionary is null, the snapshot's dictionary is left as the new
            // NodeModel sets it.
            if(nodeModel.customContentWidth != null)
            {
                preModifiedNodeModel.customContentWidth = new Dictionary<string, int>();
                foreach (var key in nodeModel.customContentWidth.Keys)
                {
                    int value;
                    // The key comes from Keys, so this always succeeds. Copying entry by entry
                    // gives the snapshot its own dictionary, so later width edits on the live node
                    // are not seen in it.
                    if(nodeModel.customContentWidth.TryGetValue(key, out value))
                    {
                        preModifiedNodeModel.customContentWidth.Add(key, value);
                    }
                }
            }

            // A null source collection becomes an empty collection in the snapshot. If the live
            // collection is still null at comparison time, its ?.Count is null against the
            // snapshot's 0, which rates High.
            List<string> subNodeIdentifiers = new List<string>();
            if(nodeModel.SubNodeIdentifiers != null)
            {
                subNodeIdentifiers.AddRange(nodeModel.SubNodeIdentifiers);
            }
            preModifiedNodeModel.SubNodeIdentifiers = new ObservableCollection<string>(subNodeIdentifiers);
            
            List<NodeModel> subNodeModels = new List<NodeModel>();
            if (nodeModel.SubNodeModels != null)
            {
                subNodeModels.AddRange(nodeModel.SubNodeModels);
            }
            preModifiedNodeModel.SubNodeModels = new ObservableCollection<NodeModel>(subNodeModels);

            List<NodeModel> leftNodeModels = new List<NodeModel>();
            if (nodeModel.LeftNodeModels != null)
            {
                leftNodeModels.AddRange(nodeModel.LeftNodeModels);
            }
            preModifiedNodeModel.LeftNodeModels = new ObservableCollection<NodeModel>(leftNodeModels);

            List<NodeModel> rightNodeModels = new List<NodeModel>();
            if (nodeModel.RightNodeModels != null)
            {
                rightNodeModels.AddRange(nodeModel.RightNodeModels);
            }
            preModifiedNodeModel.RightNodeModels = new ObservableCollection<NodeModel>(rightNodeModels);

            List<LinkModel> linkModels = new List<LinkModel>();
            if (nodeModel.LinkModels != null)
            {
                linkModels.AddRange(nodeModel.LinkModels);
            }
            preModifiedNodeModel.LinkModels = new ObservableCollection<LinkModel>(linkModels);

            List<FormulaModel> formulaModels = new List<FormulaModel>();
            if (nodeModel.FormulaModels != null)
            {
                formulaModels.AddRange(nodeModel.FormulaModels);
            }
            preModifiedNodeModel.FormulaModels = new ObservableCollection<FormulaModel>(formulaModels);

            List<MapModel> contentMapModels = new List<MapModel>();
            if (nodeModel.ContentMapModels != null)
            {
                contentMapModels.AddRange(nodeModel.ContentMapModels);
            }
            preModifiedNodeModel.ContentMapModels = new ObservableCollection<MapModel>(contentMapModels);
            // The snapshot is not added to any pool here; the caller passes it to
            // UpdateNodesModifyCheckPool.
            return preModifiedNodeModel;
        }

        /// <summary>
        /// 脑图文件修改状态更新
        /// </summary>
        /// <param name="mapModel"></param>
        public void CheckFileModifyState(MapModel mapModel, DatabaseType databaseType, ModifyPriority checkPriority = ModifyPriority.High)
        {
            // Only maps in the local store are rated. Any other store, or a null map,
            // returns with nothing changed or saved.
            if(mapModel == null || databaseType != DatabaseType.Local) return;

            // Any exception in the lookup, the comparison or the save is published as an exception
            // message on the event aggregator and is not rethrown.
            try
            {
                // With no snapshot entry for this Identifier, the map's rating, time and database
                // rows are left untouched.
                var map = NodeModifyInfo.Keys.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier));

                if (map != null)
                {
                    List<NodeModel> modifiedNodeModels;
                    if (NodeModifyInfo.TryGetValue(map, out modifiedNodeModels))
                    {
                        // These are the live nodes. In the loop below, currentNode holds the
                        // current node and modifiedNode holds its snapshot.
                        var allNodeModels = mapModel.GetNodeModels().ToList();

                        // 根据修改信息判断是否引起两个版本是否一致
                        ModifyPriority nodeModifyPriority = ModifyPriority.None;
                        // Snapshots whose node no longer exists in the map are skipped, so a node
                        // whose live copy is gone adds nothing to the rating in this loop.
                        foreach (var modifiedNode in modifiedNodeModels)
                        {
                            NodeModel currentNode = allNodeModels.FirstOrDefault(p => p.Identifier.Equals(modifiedNode.Identifier));
                            if (currentNode != null)
                            {
                                ModifyPriority priority = this.CompareNodeWithModifiedNode(currentNode, modifiedNode);
                                // Keeps the largest rating seen so far, using the enum's numeric
                                // order.
                                if(nodeModifyPriority < priority)
                                {
                                    nodeModifyPriority = priority;
                                }

                                // Stops scanning once the rating reaches checkPriority. With the
                                // default High, the first High node ends the loop. With None, the
                                // loop ends after the first snapshot whose live node is found,
                                // because any rating is at least None.
                                if(nodeModifyPriority  >= checkPriority)
                                {
                                    break;
                                }
                            }
                        }

                        // FileModifyPriority acts as a floor. Example: every node rates None but
                        // FileModifyPriority is Medium, so the map ends up Medium.
                        if(nodeModifyPriority < mapModel.FileModifyPriority)
                        {
                            nodeModifyPriority = mapModel.FileModifyPriority;
                        }
                        mapModel.ModifyPriority = nodeModifyPriority;
                        // A None rating clears ModifyTime. Any other rating stamps the current
                        // time on every check, even if the rating did not change.
                        if(nodeModifyPriority == ModifyPriority.None)
                        {
                            mapModel.ModifyTime = null;
                        }
                        else
                        {
                            // ModifyTime must be set before UpdateParentModifyState runs, because
                            // changed parents copy this value and the reset branch reads other
                            // maps' ModifyTime.
                            mapModel.ModifyTime = Utils.GetCurrentTimeStamp();    
                        }

                        // 父文件状态更新
                        var parentMaps = UpdateParentModifyState(mapModel);
                        // The checked map goes first, followed by every ancestor whose state was
                        // changed.
                        List<MapModel> needSaveMaps = new List<MapModel>();
                        needSaveMaps.Add(mapModel);
                        needSaveMaps.AddRange(parentMaps);

                        // Both repository calls run inside one transaction callback, so the map
                        // rows and the workspace time are written together.
                        DataInstanceManager.DataTransactionChangeAction(delegate()
                            {
                                // Always the Local repository, matching the guard at the top that
                                // returns for any other store.
                                var mapRepository = new BusinessModel.Repository.MapRepository(DatabaseType.Local);
                                mapRepository.SaveToDatabase(needSaveMaps);
                                // The snapshot entry stays in NodeModifyInfo after saving, so
                                // later checks still compare against the same earlier state until
                                // RemoveNodesFromModifiedCheckPool is called.
                                mapRepository.UpdateMapsWorkspaceModifyTime(mapModel, true);
                            }, null);
                    }
                }
            }
            catch (Exception e)
            {
                // The message carries this class's full name, the Exception type and the caught
                // exception.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(new TrackedMessage(this.GetType().FullName, MessageType.Exception, e, false));
            }
        }

        /// <summary>
        /// Walks from the map's ParentFileModel up to the top of the chain and returns each
        /// ancestor whose state it changed, so the caller can save them.
        /// </summary>
        private List<MapModel> UpdateParentModifyState(MapModel mapModel)
        {
            List<MapModel> updatedMaps = new List<MapModel>();
            // 文件状态更新
            var parentMap = mapModel.ParentFileModel;
            while(parentMap != null)
            {
                // The branch is chosen by the checked map's own rating on every step, not by the
                // previous ancestor's result. Example: child Medium, parent High, grandparent
                // None. The parent stays High and is not returned, and the grandparent becomes
                // Medium.
                if(mapModel.ModifyPriority >= ModifyPriority.Low)
                {
                    // Uses <= so an ancestor with an equal rating still takes the child's new
                    // ModifyTime and is saved again.
                    if(parentMap.ModifyPriority <= mapModel.ModifyPriority)
                    {
                        parentMap.ModifyPriority = mapModel.ModifyPriority;
                        parentMap.ModifyTime = mapModel.ModifyTime;
                        updatedMaps.Add(parentMap);
                    }
                    parentMap = parentMap.ParentFileModel;
                }
                else
                {
                    // 如果同目录下的所有文件的状态都为None，父文件状态也改为None
                    List<MapModel> allMaps = parentMap.GetAllMapModel();
                    // Removes the parent from its own list so that the parent's old state does not
                    // stop its own reset. The checked map's ModifyTime was already cleared, so the
                    // map does not block the reset either.
                    allMaps.Remove(parentMap);
                    // A map counts as changed if it is rated Low or above, or if it still has a
                    // non-empty ModifyTime.
                    var changedMap = allMaps.FirstOrDefault(p => p.ModifyPriority >= ModifyPriority.Low || !string.IsNullOrEmpty(p.ModifyTime));
                    // A parent whose own FileModifyPriority is Low or above keeps its state even
                    // when every other map is unchanged.
                    if(changedMap == null && parentMap.FileModifyPriority < ModifyPriority.Low)
                    {
                        parentMap.ModifyPriority = ModifyPriority.None;
                        parentMap.ModifyTime = null;
                        updatedMaps.Add(parentMap);
                    }
                    // The walk continues upward whether or not this ancestor was reset, so a
                    // higher ancestor is still tested on its own maps.
                    parentMap = parentMap.ParentFileModel;
                }
            }

            return updatedMaps;
        }

        /// <summary>
        /// 比较节点数据
        /// </summary>
        /// <param name="nodeModel"></param>
        /// <param name="modifiedNode"></param>
        /// <returns></returns>
        private ModifyPriority CompareNodeWithModifiedNode(NodeModel nodeModel, NodeModel modifiedNode)
        {
            // 如果节点属性变化，优先级为高，需要重新上传
            if (!string.IsNullOrEmpty(nodeModel.ParentIdentifier))
            {
                // For string fields, null and empty count as equal, and any other difference rates
                // High. Example: "" against null passes; "a" against "" returns High. The checks
                // run in a fixed order and the first difference decides the result.
                if (string.IsNullOrEmpty(modifiedNode.ParentIdentifier))
                {
                    return ModifyPriority.High;
                }
                if (!nodeModel.ParentIdentifier.Equals(modifiedNode.ParentIdentifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedNode.ParentIdentifier))
            {
                return ModifyPriority.High;
            }

            // Parent nodes are compared by Identifier, so a different object with the same
            // Identifier passes.
            if (nodeModel.ParentNodeModel != null)
            {
                if (modifiedNode.ParentNodeModel == null)
                {
                    return ModifyPriority.High;
                }
                else if (!nodeModel.ParentNodeModel.Identifier.Equals(modifiedNode.ParentNodeModel.Identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedNode.ParentNodeModel != null)
            {
                return ModifyPriority.High;
            }

            // Image nodes skip the text, alignment, font, colour and formula checks, and later the
            // content-width check.
            if (nodeModel.NodeType != MMNodeType.Image)
            {
                if (!string.IsNullOrEmpty(nodeModel.NodeString))
                {
                    if (!string.IsNullOrEmpty(modifiedNode.NodeString))
                    {
                        if (!nodeModel.NodeString.Equals(modifiedNode.NodeString))
                        {
                            return ModifyPriority.High;
                        }
                    }
                    else
                    {
                        return ModifyPriority.High;
                    }
                }
                else if (!string.IsNullOrEmpty(modifiedNode.NodeString))
                {
                    return ModifyPriority.High;
                }
            }
            if (nodeModel.NodeType != MMNodeType.Image && nodeModel.Alignment != modifiedNode.Alignment)
            {
                return ModifyPriority.High;
            }

            if (nodeModel.NodeType != MMNodeType.Image)
            {
                if (!string.IsNullOrEmpty(nodeModel.FontName))
                {
                    if (!string.IsNullOrEmpty(modifiedNode.FontName))
                    {
                        if (!nodeModel.FontName.Equals(modifiedNode.FontName))
                        {
                            return ModifyPriority.High;
                        }
                    }
                    else
                    {
                        return ModifyPriority.High;
                    }
                }
                else if (!string.IsNullOrEmpty(modifiedNode.FontName))
                {
                    return ModifyPriority.High;
                }

                // FontStyle and FontSize are compared with != on their values.
                if (nodeModel.FontStyle != modifiedNode.FontStyle)
                {
                    return ModifyPriority.High;
                }
                if (nodeModel.FontSize != modifiedNode.FontSize)
                {
                    return ModifyPriority.High;
                }
            }

            if (nodeModel.NodeType != MMNodeType.Image)
            {
                if (!string.IsNullOrEmpty(nodeModel.ContentColor))
                {
                    if (!string.IsNullOrEmpty(modifiedNode.ContentColor))
                    {
                        if (!nodeModel.ContentColor.Equals(modifiedNode.ContentColor))
                        {
                            return ModifyPriority.High;
                        }
                    }
                    else
                    {
                        return ModifyPriority.High;
                    }
                }
                else if (!string.IsNullOrEmpty(modifiedNode.ContentColor))
                {
                    return ModifyPriority.High;
                }

                if (!string.IsNullOrEmpty(nodeModel.TextColor))
                {
                    if (!string.IsNullOrEmpty(modifiedNode.TextColor))
                    {
                        if (!nodeModel.TextColor.Equals(modifiedNode.TextColor))
                        {
                            return ModifyPriority.High;
                        }
                    }
                    else
                    {
                        return ModifyPriority.High;
                    }
                }
                else if (!string.IsNullOrEmpty(modifiedNode.TextColor))
                {
                    return ModifyPriority.High;
                }

                if (!string.IsNullOrEmpty(nodeModel.BorderColor))
                {
                    if (!string.IsNullOrEmpty(modifiedNode.BorderColor))
                    {
                        if (!nodeModel.BorderColor.Equals(modifiedNode.BorderColor))
                        {
                            return ModifyPriority.High;
                        }
                    }
                    else
                    {
                        return ModifyPriority.High;
                    }
                }
                else if (!string.IsNullOrEmpty(modifiedNode.BorderColor))
                {
                    return ModifyPriority.High;
                }
            }

            if (nodeModel.NodeType != MMNodeType.Image)
            {
                // A null list against an empty one rates High, because null?.Count is null and the
                // other is 0.
                if(nodeModel.FormulaModels?.Count != modifiedNode.FormulaModels?.Count)
                {
                    return ModifyPriority.High;
                }

                if(nodeModel.FormulaModels != null && modifiedNode.FormulaModels != null)
                {
                    // The counts were found equal above, so indexing both lists is in range.
                    // Formulas are compared by position, so the same formulas in a new order rate
                    // High.
                    for (int i = 0; i < nodeModel.FormulaModels.Count; i++)
                    {
                        FormulaModel formulaModel = nodeModel.FormulaModels[i];
                        FormulaModel modifiedModel = modifiedNode.FormulaModels[i];
                        if (!string.IsNullOrEmpty(formulaModel.formulaLatex))
                        {
                            if (!string.IsNullOrEmpty(modifiedModel.formulaLatex))
                            {
                                if (!formulaModel.formulaLatex.Equals(modifiedModel.formulaLatex))
                                {
                                    return ModifyPriority.High;
                                }
                            }
                            else
                            {
                                return ModifyPriority.High;
                            }
                        }
                        else if (!string.IsNullOrEmpty(modifiedModel.formulaLatex))
                        {
                            return ModifyPriority.High;
                        }

                        // The location is compared with != on its value.
                        if (formulaModel.formulaLocation != modifiedModel.formulaLocation)
                        {
                            return ModifyPriority.High;
                        }

                        // The encoded image strings are compared in full, character by character.
                        if (!string.IsNullOrEmpty(formulaModel.formulaBase64))
                        {
                            if (!string.IsNullOrEmpty(modifiedModel.formulaBase64))
                            {
                                if (!formulaModel.formulaBase64.Equals(modifiedModel.formulaBase64))
                                {
                                    return ModifyPriority.High;
                                }
                            }
                            else
                            {
                                return ModifyPriority.High;
                            }
                        }
                        else if (!string.IsNullOrEmpty(modifiedModel.formulaBase64))
                        {
                            return ModifyPriority.High;
                        }

                        if (!string.IsNullOrEmpty(formulaModel.formulaSvgBase64))
                        {
                            if (!string.IsNullOrEmpty(modifiedModel.formulaSvgBase64))
                            {
                                if (!formulaModel.formulaSvgBase64.Equals(modifiedModel.formulaSvgBase64))
                                {
                                    return ModifyPriority.High;
                                }
                            }
                            else
                            {
                                return ModifyPriority.High;
                            }
                        }
                        else if (!string.IsNullOrEmpty(modifiedModel.formulaSvgBase64))
                        {
                            return ModifyPriority.High;
                        }
                    }
                }
            }

            // 针对节点的改变
            if (nodeModel.SubNodeModels?.Count != modifiedNode.SubNodeModels?.Count)
            {
                return ModifyPriority.High;
            }

            if (nodeModel.SubNodeModels != null && modifiedNode.SubNodeModels != null)
            {
                // Children are compared by Identifier and position only. Example: [A, B] against
                // [B, A] rates High. A child's own content is judged only through that child's own
                // snapshot.
                for(int i=0; i<nodeModel.SubNodeModels.Count; i++)
                {
                    NodeModel subNodeModel = nodeModel.SubNodeModels[i];
                    NodeModel modifiedSubNode = modifiedNode.SubNodeModels[i];
                    if(!subNodeModel.Identifier.Equals(modifiedSubNode.Identifier))
                    {
                        return ModifyPriority.High;
                    }
                }
            }

            if(nodeModel.LeftNodeModels?.Count != modifiedNode.LeftNodeModels?.Count)
            {
                return ModifyPriority.High;
            }

            if (nodeModel.LeftNodeModels != null && modifiedNode.LeftNodeModels != null)
            {
                // Same position-by-Identifier rule as for SubNodeModels, applied to the left-side
                // list.
                for (int i = 0; i < nodeModel.LeftNodeModels.Count; i++)
                {
                    NodeModel subNodeModel = nodeModel.LeftNodeModels[i];
                    NodeModel modifiedSubNode = modifiedNode.LeftNodeModels[i];
                    if (!subNodeModel.Identifier.Equals(modifiedSubNode.Identifier))
                    {
                        return ModifyPriority.High;
                    }
                }
            }

            if (nodeModel.RightNodeModels?.Count != modifiedNode.RightNodeModels?.Count)
            {
                return ModifyPriority.High;
            }

            if (nodeModel.RightNodeModels != null && modifiedNode.RightNodeModels != null)
            {
                // Same rule again for the right-side list.
                for (int i = 0; i < nodeModel.RightNodeModels.Count; i++)
                {
                    NodeModel subNodeModel = nodeModel.RightNodeModels[i];
                    NodeModel modifiedSubNode = modifiedNode.RightNodeModels[i];
                    if (!subNodeModel.Identifier.Equals(modifiedSubNode.Identifier))
                    {
                        return ModifyPriority.High;
                    }
                }
            }


            if (nodeModel.LinkModels?.Count != modifiedNode.LinkModels?.Count)
            {
                return ModifyPriority.High;
            }

            if (nodeModel.LinkModels != null && modifiedNode.LinkModels != null)
            {
                // Links are compared by their Newtonsoft JSON text, so any difference in a
                // serialized property or in link order rates High.
                string jsonLinkModel = JsonConvert.SerializeObject(nodeModel.LinkModels);
                string modifiedJsonLinkModel = JsonConvert.SerializeObject(modifiedNode.LinkModels);
                if (!jsonLinkModel.Equals(modifiedJsonLinkModel))
                {
                    return ModifyPriority.High;
                }
            }

            // Label nodes also skip this check, not only Image nodes.
            if (nodeModel.NodeType != MMNodeType.Image && nodeModel.NodeType != MMNodeType.Label)
            {
                if (nodeModel.ContentMapModels?.Count != modifiedNode.ContentMapModels?.Count)
                {
                    return ModifyPriority.High;
                }

                if (nodeModel.ContentMapModels != null && modifiedNode.ContentMapModels != null)
                {
                    for (int i = 0; i < nodeModel.ContentMapModels.Count; i++)
                    {
                        MapModel subMap = nodeModel.ContentMapModels[i];
                        MapModel modifiedSubMap = modifiedNode.ContentMapModels[i];
                        // Content maps are compared by position and Identifier, not by their
                        // contents.
                        if (!subMap.Identifier.Equals(modifiedSubMap.Identifier))
                        {
                            return ModifyPriority.High;
                        }
                    }
                }
            }

            // For image nodes this rates High whatever the snapshot holds, when LocalConfigHelper
            // returns a non-empty value for the node's Identifier and NodeImageUploaded is false.
            if (nodeModel.NodeType == MMNodeType.Image && !string.IsNullOrEmpty(LocalConfigHelper.GetImageNodeResFile(nodeModel.Identifier)) && !nodeModel.NodeImageUploaded)
            {
               return ModifyPriority.High;
            }

            if (nodeModel.NodeType != MMNodeType.Image)
            {
                if (nodeModel.CustomContentWidth != null)
                {
                    if (modifiedNode.CustomContentWidth == null)
                    {
                        return ModifyPriority.High;
                    }
                    // Only keys in the live dictionary are checked. A key missing from the
                    // snapshot reads as 0. Example: live {a:120} against snapshot {} gives 120 !=
                    // 0 and rates High, while live {} against snapshot {a:120} passes this check.
                    foreach (var key in nodeModel.customContentWidth.Keys)
                    {
                        int width;
                        bool found = nodeModel.customContentWidth.TryGetValue(key, out width);
                        int modifiedWidth;
                        modifiedNode.customContentWidth.TryGetValue(key, out modifiedWidth);
                        if (found && width != modifiedWidth)
                        {
                            return ModifyPriority.High;
                        }
                    }
                }
                else if (modifiedNode.CustomContentWidth != null)
                {
                    return ModifyPriority.High;
                }
            }

            // ImageSize is checked for every node type, image or not.
            if (nodeModel.ImageSize.Key != modifiedNode.ImageSize.Key)
            {
                return ModifyPriority.High;
            }

            if (nodeModel.ImageSize.Value != modifiedNode.ImageSize.Value)
            {
                return ModifyPriority.High;
            }

            // HideSubNode is the only difference rated Low; all earlier checks return High.
            if(nodeModel.HideSubNode != modifiedNode.HideSubNode)
            {
                return ModifyPriority.Low;
            }

            // None means no checked field differs; fields not tested above, such as NodeType
            // itself, cannot raise the rating.
            return ModifyPriority.None;
        }
        #endregion

        #region 结构修改

        /// <summary>
        /// 更新脑图文件结构的修改清单
        /// </summary>
        /// <param name="mapModels"></param>
        private void UpdateMapModifyCheckPool(List<MapModel> mapModels)
        {
            // A map that already has a snapshot keeps its first one, as in the node pool.
            foreach (var mapModel in mapModels)
            {
                if(MapModifyInfo.Keys.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier)) == null)
                {
                    // The live map object is the key and its snapshot is the value.
                    MapModel map = GetPreModifiedMapModel(mapModel);
                    MapModifyInfo.Add(mapModel, map);
                }
            }
        }

        /// <summary>
        /// 清空所有清单
        /// </summary>
        private void ClearAllMapsInModifiedCheckPool()
        {
            // Empties only the map pool; NodeModifyInfo is left as it is.
            MapModifyInfo.Clear();
        }

        /// <summary>
        /// 从修改脑图的修改清单中删除一个脑图
        /// </summary>
        /// <param name="mapModel"></param>
        private void RemoveMapFromModifiedCheckPool(MapModel mapModel)
        {
            // Matched by Identifier, so any map object with that Identifier removes the entry.
            MapModel map = MapModifyInfo.Keys.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier));
            if (map != null)
            {
                MapModifyInfo.Remove(map);
            }
        }

        /// <summary>
        /// 获取修改前的脑图文件数据
        /// </summary>
        private MapModel GetPreModifiedMapModel(MapModel mapModel)
        {
            // A shallow snapshot, like the node one. Related maps, nodes, workspace and skin are
            // shared objects, and only the ChildFileModels collection is rebuilt.
            MapModel preModifiedMapModel = new Business.BusinessModel.MapModel();
            preModifiedMapModel.Identifier = mapModel.Identifier;
            preModifiedMapModel.ParentIdentifier = mapModel.ParentIdentifier;
            preModifiedMapModel.ParentFileModel = mapModel.ParentFileModel;
            preModifiedMapModel.SourceIdentifier = mapModel.SourceIdentifier;
            preModifiedMapModel.SourceNodeModel = mapModel.SourceNodeModel;
            preModifiedMapModel.WorkSpaceIdentifier = mapModel.WorkSpaceIdentifier;
            preModifiedMapModel.WorkSpaceModel = mapModel.WorkSpaceModel;
            preModifiedMapModel.RootNodeIdentifier = mapModel.RootNodeIdentifier;
            preModifiedMapModel.RootNodeModel = mapModel.RootNodeModel;
            preModifiedMapModel.Name = mapModel.Name;
            preModifiedMapModel.SkinIndex = mapModel.SkinIndex;
            preModifiedMapModel.Expanded = mapModel.Expanded;
            preModifiedMapModel.LayoutType = mapModel.LayoutType;
            preModifiedMapModel.LineType = mapModel.LineType;
            preModifiedMapModel.ConflictFileId = mapModel.ConflictFileId;
            preModifiedMapModel.ConflictFile = mapModel.ConflictFile;
            preModifiedMapModel.ConflictOriginalFile = mapModel.ConflictOriginalFile;
            preModifiedMapModel.FontName = mapModel.FontName;
            preModifiedMapModel.FontSize = mapModel.FontSize;
            preModifiedMapModel.FontStyle = mapModel.FontStyle;
            preModifiedMapModel.BackColor = mapModel.BackColor;
            preModifiedMapModel.SkinModel = mapModel.SkinModel;

            List<MapModel> childMaps = new List<MapModel>();
            if (mapModel.ChildFileModels != null)
            {
                foreach (var childrenMap in mapModel.ChildFileModels)
                {
                    childMaps.Add(childrenMap);
                }
            }
            // A null ChildFileModels becomes an empty collection in the snapshot.
            preModifiedMapModel.ChildFileModels = new ObservableCollection<MapModel>(childMaps);
            return preModifiedMapModel;
        }

        /// <summary>
        /// 比较脑图文件数据
        /// </summary>
        /// <param name="mapModel"></param>
        /// <param name="modifiedMap"></param>
        /// <returns></returns>
        private ModifyPriority CompareMapWithModifiedMap(MapModel mapModel, MapModel modifiedMap)
        {
            // Returns at the first difference. Layout, line, skin, font, colour, parent,
            // workspace, children, root, source and conflict fields rate High; Name and Expanded
            // rate Medium; otherwise the result is None.
            if (mapModel.LayoutType != modifiedMap.LayoutType)
            {
                return ModifyPriority.High;
            }

            if (mapModel.LineType != modifiedMap.LineType)
            {
                return ModifyPriority.High;
            }

            if (mapModel.SkinIndex != modifiedMap.SkinIndex)
            {
                return ModifyPriority.High;
            }

            if (!string.IsNullOrEmpty(mapModel.FontName))
            {
                if (!string.IsNullOrEmpty(modifiedMap.FontName))
                {
                    if (!mapModel.FontName.Equals(modifiedMap.FontName))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.FontName))
            {
                return ModifyPriority.High;
            }

            if (mapModel.FontStyle != modifiedMap.FontStyle)
            {
                return ModifyPriority.High;
            }

            if (mapModel.FontSize != modifiedMap.FontSize)
            {
                return ModifyPriority.High;
            }

            if (!string.IsNullOrEmpty(mapModel.BackColor))
            {
                if (!string.IsNullOrEmpty(modifiedMap.BackColor))
                {
                    if (!mapModel.BackColor.Equals(modifiedMap.BackColor))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.BackColor))
            {
                return ModifyPriority.High;
            }

            if (!string.IsNullOrEmpty(mapModel.ParentIdentifier))
            {
                if (!string.IsNullOrEmpty(modifiedMap.ParentIdentifier))
                {
                    if (!mapModel.ParentIdentifier.Equals(modifiedMap.ParentIdentifier))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.ParentIdentifier))
            {
                return ModifyPriority.High;
            }

            if (mapModel.ParentFileModel != null)
            {
                // The object checks are not symmetric. A live parent with a null snapshot parent
                // passes, but a null live parent with a non-null snapshot parent rates High.
                if (modifiedMap.ParentFileModel != null && !mapModel.ParentFileModel.Identifier.Equals(modifiedMap.ParentFileModel.Identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedMap.ParentFileModel != null)
            {
                return ModifyPriority.High;
            }

            if (!string.IsNullOrEmpty(mapModel.WorkSpaceIdentifier))
            {
                if (!string.IsNullOrEmpty(modifiedMap.WorkSpaceIdentifier))
                {
                    if (!mapModel.WorkSpaceIdentifier.Equals(modifiedMap.WorkSpaceIdentifier))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.WorkSpaceIdentifier))
            {
                return ModifyPriority.High;
            }

            if (mapModel.WorkSpaceModel != null)
            {
                // The workspace objects are compared through their lowercase identifier field.
                if (modifiedMap.WorkSpaceModel != null && !mapModel.WorkSpaceModel.identifier.Equals(modifiedMap.WorkSpaceModel.identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedMap.WorkSpaceModel != null)
            {
                return ModifyPriority.High;
            }

            if (mapModel.ChildFileModels?.Count != modifiedMap.ChildFileModels?.Count)
            {
                return ModifyPriority.High;
            }

            if (mapModel.ChildFileModels != null && modifiedMap.ChildFileModels != null)
            {
                // The counts are equal at this point, so child files are compared pairwise by
                // position and Identifier; a reordered list rates High.
                for(int i=0; i<mapModel.ChildFileModels.Count; i++)
                {
                    var childModel = mapModel.ChildFileModels[i];
                    var modifiedModel = modifiedMap.ChildFileModels[i];
                    if(!childModel.Identifier.Equals(modifiedModel.Identifier))
                    {
                        return ModifyPriority.High;
                    }
                }
            }

            if (!string.IsNullOrEmpty(mapModel.RootNodeIdentifier))
            {
                if (!string.IsNullOrEmpty(modifiedMap.RootNodeIdentifier))
                {
                    if (!mapModel.RootNodeIdentifier.Equals(modifiedMap.RootNodeIdentifier))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.RootNodeIdentifier))
            {
                return ModifyPriority.High;
            }
            if (mapModel.RootNodeModel != null)
            {
                // The same one-sided null rule applies to RootNodeModel, SourceNodeModel,
                // ConflictFile and ConflictOriginalFile below.
                if (modifiedMap.RootNodeModel != null && !mapModel.RootNodeModel.Identifier.Equals(modifiedMap.RootNodeModel.Identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedMap.RootNodeModel != null)
            {
                return ModifyPriority.High;
            }

            if (!string.IsNullOrEmpty(mapModel.SourceIdentifier))
            {
                if (!string.IsNullOrEmpty(modifiedMap.SourceIdentifier))
                {
                    if (!mapModel.SourceIdentifier.Equals(modifiedMap.SourceIdentifier))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.SourceIdentifier))
            {
                return ModifyPriority.High;
            }

            if (mapModel.SourceNodeModel != null)
            {
                if (modifiedMap.SourceNodeModel != null && !mapModel.SourceNodeModel.Identifier.Equals(modifiedMap.SourceNodeModel.Identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedMap.SourceNodeModel != null)
            {
                return ModifyPriority.High;
            }

            if (!string.IsNullOrEmpty(mapModel.ConflictFileId))
            {
                if (!string.IsNullOrEmpty(modifiedMap.ConflictFileId))
                {
                    if (!mapModel.ConflictFileId.Equals(modifiedMap.ConflictFileId))
                    {
                        return ModifyPriority.High;
                    }
                }
                else
                {
                    return ModifyPriority.High;
                }
            }
            else if (!string.IsNullOrEmpty(modifiedMap.ConflictFileId))
            {
                return ModifyPriority.High;
            }

            if (mapModel.ConflictFile != null)
            {
                if (modifiedMap.ConflictFile != null && !mapModel.ConflictFile.Identifier.Equals(modifiedMap.ConflictFile.Identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedMap.ConflictFile != null)
            {
                return ModifyPriority.High;
            }

            if (mapModel.ConflictOriginalFile != null)
            {
                if (modifiedMap.ConflictOriginalFile != null && !mapModel.ConflictOriginalFile.Identifier.Equals(modifiedMap.ConflictOriginalFile.Identifier))
                {
                    return ModifyPriority.High;
                }
            }
            else if (modifiedMap.ConflictOriginalFile != null)
            {
                return ModifyPriority.High;
            }

            // 文件名称修改，优先级中
            if (!mapModel.Name.Equals(modifiedMap.Name))
            {
                // A rename is rated Medium and is checked only after every High check has passed.
                return ModifyPriority.Medium;
            }

            if (mapModel.Expanded != modifiedMap.Expanded)
            {
                // A change to Expanded is rated Medium, the same as a rename.
                return ModifyPriority.Medium;
            }

            return ModifyPriority.None;
        }
        #endregion
    }
}
