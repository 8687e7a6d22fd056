// Stand-in for the maker's Alpha.Afip.LoginV2 library: the answer codes of AFIP's portal.
namespace Alpha.Afip.LoginV2
{
    public enum RESPONSE_CODE
    {
        INIT,
        OK,
        LOGIN_REQUIRES_CAPTCHA,
        LOGIN_FAILED,
        MISSING_COOKIES,
        APP_NOT_FOUND
    }
}
