/*
 * Pairs one map model with a list of node models; the constructor stores both references as given,
 * without copying the list.
 */
using System.Collections.Generic;

namespace Business.BusinessModel.Model
{
    public class SearchResult
    {
        public MapModel mapModel;
        public List<NodeModel> nodeModels ;

        public SearchResult(MapModel mapModel,List<NodeModel> nodeModels)
        {
            this.mapModel = mapModel;
            this.nodeModels = nodeModels;
        }
    }
}
