// Stand-in for the maker's Alpha.Afip.LoginV2 library: one answer of AFIP's portal.
namespace Alpha.Afip.LoginV2
{
    public class ResponseAfip
    {
        public RESPONSE_CODE Code { get; set; }
        public string Message { get; set; }
        public string Captcha { get; set; }

        public ResponseAfip(RESPONSE_CODE Code, string Message, string Captcha = null)
        {
            this.Code = Code;
            this.Message = Message;
            this.Captcha = Captcha;
        }
    }
}
