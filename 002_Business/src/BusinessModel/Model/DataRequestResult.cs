/*
 * Holds a request's state text and a user's id and email; State starts as an empty string, the
 * others as null.
 */
namespace Business.BusinessModel.Model
{
    public class DataRequestResult
    {
        public string State { get; set; }
        public string UserId { get; set; }
        public string UserEmail { get; set; }

        public DataRequestResult()
        {
            State = string.Empty;
        }
    }
}
