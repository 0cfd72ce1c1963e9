/*
 * Treats two workspaces as equal when their identifier strings match, ignoring every other
 * property. Two nulls are equal, and a null identifier hashes to 0, so workspaces without an
 * identifier compare equal.
 */
using System.Collections.Generic;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;

namespace Business.BusinessModel
{
    /// <summary>
    /// 工作空间对象比较
    /// </summary>
    public class WorkspaceComparer : IEqualityComparer<WorkSpaceModel>
    {
        public bool Equals(WorkSpaceModel x, WorkSpaceModel y)
        {
            if (ReferenceEquals(x, y)) return true;

            if (x == null || y == null) return false;
            return x.identifier == y.identifier;
        }

        public int GetHashCode(WorkSpaceModel obj)
        {
            if (obj == null)
                return 0;
            return obj.identifier != null ? obj.identifier.GetHashCode() : 0;
        }
    }
}
