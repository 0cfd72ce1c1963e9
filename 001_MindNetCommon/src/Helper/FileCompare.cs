/*
 * Equality comparer for map models: two models are equal when Identifier, Name and UploadTime all
 * match, and they are hashed on Identifier only, so models that differ only in name or time still
 * share a hash.
 */
using Business.BusinessModel;
using System.Collections.Generic;

namespace MindNetCommon.Helper
{
    public class FileCompare : IEqualityComparer<MapModel>
    {
        public bool Equals(MapModel x, MapModel y)
        {
            return x.Identifier == y.Identifier && x.Name == y.Name && x.UploadTime == y.UploadTime;
        }
        public int GetHashCode(MapModel obj)
        {
            if (obj == null || obj.Identifier == null)
            {
                return 0;
            }
            return obj.Identifier.GetHashCode();
        }
    }
}
