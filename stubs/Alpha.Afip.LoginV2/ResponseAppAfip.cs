// Stand-in for the maker's Alpha.Afip.LoginV2 library: the answer to selecting one of AFIP's services.
namespace Alpha.Afip.LoginV2
{
    public class ResponseAppAfip
    {
        public ResponseAfip Response { get; set; }
        public string AppId { get; set; }
        public string AppName { get; set; }
    }
}
