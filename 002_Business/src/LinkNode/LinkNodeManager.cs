/*
 * Creates, finds, checks and removes links from a node's text to other nodes or to URLs, across
 * all maps of a workspace. A node is addressed by a dotted path of node texts from root to node.
 * GetNodePath builds this path, and GetNodeByNodePath and the search match it back. All three
 * treat an empty node text as a single space, so they agree with each other. Node links keep both
 * the target Identifier and this path. ValiateAndRepairNodeLinkForMap tries the id first and the
 * path second, then saves changed nodes to the local database through NodeRepository. Long paths
 * are shortened for display by measuring their width with WPF FormattedText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Model;
using DAL;

namespace Business.LinkNode
{
    public class LinkNodeManager
    {
        /// <summary>
        /// The single shared instance, created on the first GetInstance call.
        /// </summary>
        private static LinkNodeManager _instance;

        /// <summary>
        /// Used only as the foreground of the FormattedText objects built to measure width.
        /// </summary>
        private SolidColorBrush NormalBrush = new SolidColorBrush(Colors.Black);

        private LinkNodeManager()
        {
        }

        public static LinkNodeManager GetInstance()
        {
            if(_instance == null)
            {
                _instance = new LinkNodeManager();
            }

            return _instance;
        }

        /// <summary>
        /// Returns link candidates for a typed dotted path such as A.B.c. The last segment, c, is
        /// matched as a substring of node text across every map of the workspace. Each earlier
        /// segment must exactly equal the text of the matching ancestor: B for the parent and A for
        /// the grandparent. Ancestors above the given segments are not checked. Empty text, or a
        /// node without a workspace, gives an empty list.
        /// </summary>
        public List<LinkAssociateModel> SearchNodeTextMatchedNodes(string text, NodeModel nodeModel)
        {
            var results = new List<LinkAssociateModel>();
            if (string.IsNullOrEmpty(text))
            {
                return results;
            }
            var workSpace = nodeModel.MapModel?.WorkSpaceModel;

            if (workSpace == null)
            {
                return results;
            }
            var maps = workSpace.GetAllMaps();

            var allNodes = new List<NodeModel>();

            foreach(var map in maps)
            {
                var nodes = map.GetNodeModels().ToList();
                allNodes.AddRange(nodes);
            }

            // 2020-04-26 按 . 拆分
            var segments = text.Split('.').ToList();

            // 2020-04-26 取最后一个 作为 链接的 Text
            var linkText = segments.LastOrDefault();

            // 2020-04-26 然后移除该值
            segments.RemoveAt(segments.Count - 1);


            // Split always yields at least one element, so linkText is never null. A trailing dot
            // leaves it empty, and every node with non-empty text contains the empty string.
            var filterNodes = allNodes.FindAll(p =>
            {
                if (string.IsNullOrEmpty(p.NodeString))
                {
                    return false;
                }

                // 2020-04-26 做实时匹配
                if (p.NodeString.Contains(linkText))
                {
                    return true;
                }

                return false;
            });


            // 2020-04-26 根据拆分的字符进行 ParentNODE 关联查询  重复过滤掉

            if(segments.Count > 0)
            {
                // 2020-04-26 对 filterNodes 进行循环判断
                var candidates = new List<NodeModel>(filterNodes);

                // The loop walks a copy because filterNodes is modified inside it. Removing items
                // from the list being enumerated would throw InvalidOperationException.
                foreach (var candidate in candidates)
                {
                    var parentNode = candidate.ParentNodeModel;

                    // 2020-04-26 已经没有父节点了 跳出循环
                    if (parentNode == null)
                    {
                        // A candidate with no parent cannot satisfy any leading segment, so it is
                        // dropped.
                        filterNodes.Remove(candidate);
                        continue;
                    }

                    // Segments are read from last to first while parentNode climbs one level per
                    // step. Running out of ancestors before the segments end removes the
                    // candidate.
                    for(var i = segments.Count - 1; i >= 0; i--)
                    {
                        // 2020-04-26 匹配当前节点(candidate) 的内容是否和 segments  中的 内容匹配
                        var matchText = segments[i];

                        if(parentNode == null)
                        {
                            filterNodes.Remove(candidate);
                            break;
                        }
                        
                        var matchNodeText = parentNode.NodeString;

                        // An empty parent text is compared as a single space, the same value
                        // GetNodePath writes for empty text.
                        if (string.IsNullOrEmpty(matchNodeText))
                        {
                            matchNodeText = " ";
                        }

                        if(!matchNodeText.Equals(matchText))
                        {
                            filterNodes.Remove(candidate);
                            break;
                        }

                        parentNode = parentNode.ParentNodeModel;
                    }
                }
            }


            foreach(var nd in filterNodes)
            {
                // The node passed in is excluded by reference, so a node is never offered as a
                // link to itself.
                if(nd != nodeModel)
                {
                    int level = 0;
                    LinkAssociateModel linkAssociateModel = new LinkAssociateModel();
                    linkAssociateModel.NodeModel = nd;
                    var nodePath = GetNodePath(nd, ref level);
                    var briefLink = GetBriefLinkPath(nodePath);
                    linkAssociateModel.LinkPath = nodePath;
                    linkAssociateModel.BriefLinkPath = briefLink;
                    linkAssociateModel.level = level;

                    results.Add(linkAssociateModel);
                }
            }

            // Shallower nodes come first, then shorter display paths. For example, a level-1 node
            // comes before any level-2 node whatever their path lengths.
            results = results.OrderBy(i => i.level).ThenBy(i => i.BriefLinkPath.Length).ToList();

            return results;
        }


        /// <summary>
        /// Returns the path unchanged when it measures at most 420 wide at size 12. Otherwise it
        /// keeps the longest head and the longest tail that each measure at most 210, and joins
        /// them with an ellipsis.
        /// </summary>
        public string GetBriefLinkPath(string linkPath)
        {
            string briefLinkPath = linkPath;

            // 2020-04-26 算长度
            Typeface typeface = new Typeface("SimSun");
            var formatedText = new FormattedText(linkPath, Thread.CurrentThread.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, NormalBrush);


            // 2020-04-26 获取文字
            if (420 < formatedText.Width)
            {
                // 2020-04-26 先循环一次找到 头部截取大小
                var iFirst = FindPosition(linkPath, typeface);

                // The tail length is found by running the same prefix search on the reversed
                // string, and the tail is then cut from the end of the original.
                string linkReverse = String.Concat(linkPath.ToCharArray().Reverse());

                var iLast = FindPosition(linkReverse, typeface);

                briefLinkPath = linkPath.Substring(0, iFirst) + "..." + linkPath.Substring(linkPath.Length - iLast,
                                    iLast);
            }

            return briefLinkPath;


        }

        /// <summary>
        /// 通过二分法算出最大可提取的字符片段
        /// </summary>
        /// <param name="inputString">输入字符串</param>
        /// <param name="typeface">文字样式</param>
        /// <returns>字符的 位置</returns>
        private int FindPosition(string inputString, Typeface typeface)
        {
            // 2020-04-27 首先头部需要截取一部分

            // 字符串探分查找虚拟算法
            int low = 0; // 字符串低位的下标
            // This is a binary search over prefix lengths. Prefixes shorter than low are known to
            // fit within 210, and those longer than high are known not to, so at the end low - 1
            // is the longest fitting length. Example: with every character 30 wide in a
            // 20-character string, the probes run 9, 4, 6, 7, 8. Seven characters measure 210 and
            // fit, eight measure 240 and do not, so 7 is returned.
            int high = inputString.Length - 1; //记录字符串长度
            while (low <= high) //继续循环
            {
                int mid = (low + high) / 2; //整除的中间值
                var str = inputString.Substring(0, mid);

                var probeText = new FormattedText(str, Thread.CurrentThread.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, NormalBrush);

                // 2020-04-26 先找一个中间值 字符是固定 Move  需要算出宽度
                if (probeText.Width <= 210)
                {
                    low = mid + 1; //将理论下标下移到mid+1
                }
                else
                {
                    high = mid - 1; //将理论下标下移到mid-1
                }
            }

            // Reached when the loop never found a fitting prefix, as with an empty input, where
            // high starts at -1.
            if (low == 0)
            {
                // 2020-04-27 如果前面 一个为 0 ， 则认为失败了，返回 -1
                return -1;
            }

            return low - 1; //将最终结果返回
        }

        /// <summary>
        /// Accepts any absolute URI whose scheme is one of those listed. Failing that, line breaks
        /// are stripped and the text is checked against the web-address pattern, so a bare
        /// www-prefixed host also counts.
        /// </summary>
        public bool CheckTargetStringIsUri(string urlString)
        {
            Uri uri;
            bool matched = Uri.TryCreate(urlString, UriKind.Absolute, out uri) &&
           (uri.Scheme == Uri.UriSchemeFile ||
            uri.Scheme == Uri.UriSchemeFtp ||
            uri.Scheme == Uri.UriSchemeGopher ||
            uri.Scheme == Uri.UriSchemeHttp ||
            uri.Scheme == Uri.UriSchemeHttps ||
            uri.Scheme == Uri.UriSchemeMailto ||
            uri.Scheme == Uri.UriSchemeNews ||
            uri.Scheme == Uri.UriSchemeNntp ||
            uri.Scheme == Uri.UriSchemeNetTcp);

            if(!matched)
            {
                urlString = urlString.Replace("\r", "").Replace("\n", "");
                matched = CheckIsUrlFormat(urlString);
            }
            return matched;
        }

        /// <summary>
        /// 判断是否是 Url地址
        /// </summary>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public static bool CheckIsUrlFormat(string strValue)
        {
            string str = "^((http\\://)|(https\\://)|(ftp\\://)|(www\\.))[a-zA-Z0-9\\-\\.]+\\.[a-zA-Z]{2,3}(:[a-zA-Z0-9]*)?/?([a-zA-Z0-9\\-\\._\\?\\,\\'/\\\\\\+&$%\\$#\\=~])*$";

            return CheckIsFormat(str, strValue);
        }


        public static bool CheckIsFormat(string strRegex, string strValue)
        {
            // Null, empty or whitespace-only input gives false without building a regex. Otherwise
            // a new Regex is constructed on every call.
            if (strValue != null && strValue.Trim() != "")
            {
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(strRegex);
                if (re.IsMatch(strValue))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// LinkUri is left empty, which is how ValiateAndRepairNodeLinkForMap tells node links
        /// apart from URL links. The stored path is the full one, not the brief one.
        /// </summary>
        public LinkModel GenerateNodeLinkForSourceNode(Business.Model.Range range, string linkText, NodeModel linkNode)
        {
            int level = 0;
            return new LinkModel{
                LinkRange = range,
                LinkText = linkText,
                LinkNodeId = linkNode.Identifier,
                LinkPath = GetNodePath(linkNode, ref level),
                LinkUri = string.Empty
            };
        }

        /// <summary>
        /// A non-empty linkUrl makes the repair pass skip this link and mark it as not lost.
        /// </summary>
        public LinkModel GenerateNodeLinkForUrl(Business.Model.Range range, string linkText, string linkUrl)
        {
            return new LinkModel{
                LinkRange = range,
                LinkText = linkText,
                LinkUri = linkUrl,
                LinkPath = string.Empty
            };
        }

        /// <summary>
        /// Checks each link on the nodes of this map that have text. A node link is looked up by
        /// Identifier among the nodes of every map, and its path is refreshed if it changed. If the
        /// id is gone, the stored path is resolved and the id is re-pointed to the first match.
        /// Only when both lookups fail is LinkIsLost set. URL links are always marked as not lost.
        /// </summary>
        public void ValiateAndRepairNodeLinkForMap(MapModel mapModel)
        {
            var workSpace = mapModel?.WorkSpaceModel;
            if (mapModel == null || workSpace == null)
            {
                return;
            }
            var maps = workSpace.GetAllMaps();
            var rootNodes = new List<NodeModel>();

            foreach (var map in maps)
            {
                // rootNodes gathers what GetNodeModels returns for every map of the workspace, so
                // link targets in other maps are found too.
                rootNodes.AddRange(map.GetNodeModels());
            }

            var nodes = mapModel.GetNodeModels().ToList();
            var nodeNeedToUpdate = new List<NodeModel>();
            foreach (var node in nodes)
            {
                if (!string.IsNullOrEmpty(node.NodeString) && node.LinkModels != null && node.LinkModels.Count > 0)
                {
                    foreach (var linkModel in node.LinkModels)
                    {
                        var isLinkLost = false;
                        
                        if (string.IsNullOrEmpty(linkModel.LinkUri))
                        {
                            var linkNodeId = linkModel.LinkNodeId;
                            var aNode = rootNodes.FirstOrDefault(p => p.Identifier.Equals(linkNodeId));
                            if (aNode != null)
                            {
                                int level = 0;
                                var newLinkPath = GetNodePath(aNode, ref level);
                                if (!newLinkPath.Equals(linkModel.LinkPath))
                                {
                                    linkModel.LinkPath = newLinkPath;
                                    // Only a changed path or id queues the node for saving.
                                    // LinkIsLost is updated in memory for every link either way.
                                    nodeNeedToUpdate.Add(node);
                                }
                            }
                            else
                            {
                                aNode = GetNodeByNodePath(linkModel.LinkPath, rootNodes).FirstOrDefault();
                                if(aNode != null)
                                {
                                    linkModel.LinkNodeId = aNode.Identifier;
                                    nodeNeedToUpdate.Add(node);
                                }
                                else
                                {
                                    isLinkLost = true;
                                }
                            }
                        }

                        linkModel.LinkIsLost = isLinkLost;
                    }
                }
            }


            // save all nodes those need have been updated
            if (nodeNeedToUpdate.Count > 0)
            {
                // Changes are written only when at least one link was repaired, in a single save
                // to the local database.
                var nodeRepository = new NodeRepository(DatabaseType.Local);
                nodeRepository.SaveToDatabase(nodeNeedToUpdate);
            }
        }

        /// <summary>
        /// Joins the node texts from root to node with dots and sets level to the number of
        /// ancestors; for example, R &gt; S &gt; T gives R.S.T with level 2. Empty texts become a
        /// single space. With briefPath, texts longer than 8 characters keep 4 characters at each
        /// end, so abcdefghij becomes abcd...ghij. A null node, or one without a map, returns an
        /// empty string and leaves level unchanged.
        /// </summary>
        public string GetNodePath(NodeModel nodeModel, ref int level, bool briefPath = false)
        {
            if (nodeModel == null)
            {
                return string.Empty;
            }

            if (nodeModel.MapModel == null)
            {
                return string.Empty;
            }
            var str = nodeModel.NodeString;
            if (string.IsNullOrEmpty(str))
            {
                str = " ";
            }
            else if(briefPath)
            {
                if (str.Length > 8)
                {
                    var startString = str.Substring(0, 4);
                    var endString = str.Substring(str.Length - 4, 4);
                    str = $"{startString}...{endString}";
                }
            }
            
            var arr = new List<string> { str };
            for (NodeModel nm = nodeModel.ParentNodeModel; nm != null; nm = nm.ParentNodeModel)
            {
                var nmstr = nm.NodeString;
                if (string.IsNullOrEmpty(nmstr))
                {
                    nmstr = " ";
                }
                else if (briefPath)
                {
                    if (nmstr.Length > 8)
                    {
                        var startString = nmstr.Substring(0, 4);
                        var endString = nmstr.Substring(nmstr.Length - 4, 4);
                        nmstr = $"{startString}...{endString}";
                    }
                }
               
                // Each ancestor is inserted at the front, so the list ends up in root-first order.
                arr.Insert(0, nmstr);
            }
            var result = string.Join(".", arr.ToArray());
            level = arr.ToArray().Length - 1;
            return result;
        }

        /// <summary>
        /// Reverses a full GetNodePath. The last segment selects nodes with exactly that text. A
        /// node then matches only if its number of ancestors equals the number of remaining
        /// segments, and each ancestor, nearest first, equals the segments read from the end.
        /// Unlike the search, the whole chain up to the root must match. Every match is returned,
        /// and the list is empty when there is none.
        /// </summary>
        private List<NodeModel> GetNodeByNodePath(string nodePath, List<NodeModel> allNodes)
        {
            var rs = new List<NodeModel>();

            if (string.IsNullOrEmpty(nodePath))
            {
                return rs;
            }

            var arr = nodePath.Split('.').ToList();
            if (arr == null || arr.Count <= 0)
            {
                return rs;
            }

            var currentString = arr.LastOrDefault();
            var sameTextNodes = new List<NodeModel>();

            foreach(var node in allNodes)
            {
                var str = node.NodeString;
                if (string.IsNullOrEmpty(str))
                {
                    str = " ";
                }

                if(str.Equals(currentString))
                {
                    sameTextNodes.Add(node);
                }
            }

            if(sameTextNodes.Count == 0)
            {
                return rs;
            }

            arr.RemoveAt(arr.Count - 1);

            foreach (var node in sameTextNodes)
            {
                var currentArr = new List<string>();
                currentArr.AddRange(arr);
                var isMatched = true;
                var parNode = node.ParentNodeModel;

                var parNodes = new List<NodeModel>();
                while(parNode != null)
                {
                    parNodes.Add(parNode);
                    parNode = parNode.ParentNodeModel;
                }

                // A node at a different depth can never match all segments, so it is skipped
                // before any texts are compared.
                if(parNodes.Count != currentArr.Count)
                {
                    continue;
                }

                parNode = node.ParentNodeModel;

                while (currentArr.Count > 0)
                {
                    var txt = currentArr.LastOrDefault();
                    if(parNode == null)
                    {
                        isMatched = false;
                        break;
                    }
                    var parNodeStr = parNode.NodeString;
                    if(string.IsNullOrEmpty(parNodeStr))
                    {
                        parNodeStr = " ";
                    }

                    if(txt.Equals(parNodeStr))
                    {
                        currentArr.RemoveAt(currentArr.Count - 1);
                        parNode = parNode.ParentNodeModel;
                    }
                    else
                    {
                        isMatched = false;
                        break;
                    }
                }

                if(isMatched)
                {
                    rs.Add(node);
                }
            }

            return rs;
        }

        /// <summary>
        /// Removes only the first link whose range Location and text both match, then saves the
        /// source node to the local database. Nothing is saved when no link matches.
        /// </summary>
        public void DeleteNodeLinkForSourceNode(Business.Model.Range range, string linkText, NodeModel sourceNode)
        {
            if (sourceNode.LinkModels != null && sourceNode.LinkModels.Count > 0)
            {
                var link = sourceNode.LinkModels.FirstOrDefault(p => p.LinkRange.Location == range.Location && p.LinkText.Equals(linkText));
                if (link != null)
                {
                    sourceNode.LinkModels.Remove(link);
                    var nodeRepository = new NodeRepository(DatabaseType.Local);
                    nodeRepository.SaveToDatabase(sourceNode);
                }
            }
        }
    }
}
