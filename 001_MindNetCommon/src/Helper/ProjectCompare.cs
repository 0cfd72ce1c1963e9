/*
 * Equality comparer for project list items: two items are equal when both identifier and name
 * match, and they are hashed on identifier alone, so equal items always share a hash.
 */
using System.Collections.Generic;

namespace MindNetCommon.Helper
{
    public class ProjectCompare : IEqualityComparer<ProjectListItem>
    {
        public bool Equals(ProjectListItem x, ProjectListItem y)
        {
            return x.identifier == y.identifier && x.name == y.name;
        }
        public int GetHashCode(ProjectListItem obj)
        {
            if (obj == null)
            {
                return 0;
            }
            return obj.identifier == null ? 0 : obj.identifier.GetHashCode();
        }
    }
}
