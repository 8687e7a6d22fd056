/*
 * Holds an API message and an optional payload object, which is null unless one is given.
 */
namespace Alpha.Scrap.SessionManager
{
    public class ResponseWrapper
    {
        public string ApiMessage { get; set; }
        public object ResponseObject { get; set; }

        public ResponseWrapper(string ApiMessage, object ResponseObject = null)
        {
            this.ApiMessage = ApiMessage;
            this.ResponseObject = ResponseObject;
        }
    }
}
