/*
 * Two-valued choice between Cloud and Local for DelType values.
 */
namespace Business.BusinessModel.Model
{
    using Infrastucture;
    public enum DelType
    {
        Cloud,
        Local
    }
}
