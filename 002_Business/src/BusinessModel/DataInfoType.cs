/*
 * Names the two kinds of data change: insert-or-replace, or delete.
 */
using Infrastucture;
using Business;
namespace Business.BusinessModel
{
    public enum DataInfoType
    {
        InsertOrReplace,
        Delete
    }
}
