// Stand-in for the maker's Alpha.Afip.LoginV2 library: the web client that holds the portal's cookies.
using System.Net;

namespace Alpha.Afip.LoginV2
{
    public class AfipClient
    {
        public CookieContainer Cookie { get; set; } = new CookieContainer();
    }
}
