// Stand-in for the maker's Alpha.Afip.LoginV2 library: one web session on AFIP's portal (see Portal.cs).
using System.Net;

namespace Alpha.Afip.LoginV2
{
    public class AfipSession
    {
        public AfipClient Af { get; } = new AfipClient();
        private string Captcha;

        public ResponseAfip login(string Cuit, string Password, string Token)
        {
            return Portal.RequiresCaptcha(Cuit) ? AskCaptcha() : LogIn(Cuit, Password, Token, true);
        }

        public ResponseAfip loginPasswordCaptcha(string Cuit, string Password, string Captcha)
        {
            if (this.Captcha == null || this.Captcha != Captcha)
            {
                return AskCaptcha();
            }

            this.Captcha = null;
            return LogIn(Cuit, Password, null, false);
        }

        public ResponseAfip refresh()
        {
            return CheckSession() ?? new ResponseAfip(RESPONSE_CODE.OK, "Session refreshed");
        }

        public ResponseAppAfip selectAppAfip(string Service)
        {
            var failed = CheckSession();
            if (failed != null)
            {
                return new ResponseAppAfip { Response = failed };
            }

            var service = Portal.FindService(Service);
            if (service == null)
            {
                return new ResponseAppAfip { Response = new ResponseAfip(RESPONSE_CODE.APP_NOT_FOUND, "Unknown service: " + Service) };
            }

            return new ResponseAppAfip { Response = new ResponseAfip(RESPONSE_CODE.OK, "Service selected"), AppId = service.Id, AppName = service.Name };
        }

        private ResponseAfip AskCaptcha()
        {
            Captcha = Portal.NewCaptcha();
            return new ResponseAfip(RESPONSE_CODE.LOGIN_REQUIRES_CAPTCHA, "Type the captcha's text to login", Captcha);
        }

        private ResponseAfip LogIn(string Cuit, string Password, string Token, bool CheckToken)
        {
            if (!Portal.CheckCredentials(Cuit, Password, Token, CheckToken))
            {
                return new ResponseAfip(RESPONSE_CODE.LOGIN_FAILED, "Wrong CUIT, password or token");
            }

            Af.Cookie.Add(Portal.Address, new Cookie(Portal.TicketCookie, Portal.NewTicket()));
            return new ResponseAfip(RESPONSE_CODE.OK, "Logged in");
        }

        /// <summary>
        /// Returns null while the ticket in Af.Cookie is good, else the MISSING_COOKIES answer
        /// </summary>
        private ResponseAfip CheckSession()
        {
            var ticket = Af.Cookie.GetCookies(Portal.Address)[Portal.TicketCookie]?.Value;
            return Portal.UseTicket(ticket) ? null : new ResponseAfip(RESPONSE_CODE.MISSING_COOKIES, "No live session on the portal, login again");
        }
    }
}
