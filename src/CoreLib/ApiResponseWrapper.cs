// Part of Alpha.UtilidadesCalnonix.CoreLib, the maker's utility library, written here since it can't be had.
using Alpha.Scrap.SessionManager;
using System.Net;

namespace Alpha.UtilidadesCalnonix.CoreLib.Models
{
    public class ApiResponseWrapper<T> : ResponseWrapper
    {
        /// <summary>
        /// Sent in the body, so it can differ from the HTTP status: the tests read Continue under a
        /// 200.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        public ApiResponseWrapper(string ApiMessage, HttpStatusCode StatusCode, T ResponseObject = default) : base(ApiMessage, ResponseObject)
        {
            this.StatusCode = StatusCode;
        }
    }
}
