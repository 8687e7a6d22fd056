/*
 * Wraps one AfipSession together with the bookkeeping the manager and the controller read: the Id,
 * the CUIT, the last known status, the creation and refresh times and a refresh count. Refresh
 * hands the call to the inner session. It updates the time and the count only on success. The
 * session's cookie container can be exported to a Base64 string by binary serialization, and
 * rebuilt from one.
 */
using Alpha.Afip.LoginV2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Alpha.Scrap.SessionManager
{
    public class AfipSessionUnit
    {
        public string Id { get; set; }
        public string Cuit { get; set; }
        public AfipSession Afip { get; }
        /// <summary>
        /// Stays INIT until whoever creates the unit sets it from the login result.
        /// </summary>
        public RESPONSE_CODE LastKnownStatusCode { get; set; } = RESPONSE_CODE.INIT;
        public DateTime CreationDate { get; set; }
        public DateTime LastRefresh { get; set; }
        public int RefreshCount { get; set; }
        public List<ResponseAfip> RequestResults { get; set; }

        public AfipSessionUnit(AfipSession Session, string Id)
        {
            Afip = Session;
            this.Id = Id;
        }

        /// <summary>
        /// Intentará hacer un refresh de la sesion y devolverá el response AFIP
        /// </summary>
        /// <returns></returns>
        public ResponseAfip Refresh()
        {
            var response = Afip.refresh();

            // A failed refresh leaves LastRefresh and RefreshCount unchanged, so they describe the
            // last successful refresh only.
            if (response.Code == RESPONSE_CODE.OK)
            {
                LastRefresh = DateTime.Now;
                RefreshCount++;
            }

            return response;
        }

        public string CookiesAsBase64String
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(ms, Afip.Af.Cookie);
                    var bytes = new byte[ms.Length];
                    // Serialize leaves the stream at its end, so the position is rewound before
                    // the bytes are read back.
                    ms.Position = 0;
                    ms.Read(bytes, 0, bytes.Length);

                    return Convert.ToBase64String(bytes);
                }
            }
        }

        public void SetCookiesFromBase64Text(string CookieText)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(CookieText);

                using (var ms = new MemoryStream(bytes))
                {
                    // Replaces the whole container rather than merging into it. If the text fails
                    // to decode or deserialize, the current cookies are left as they were.
                    Afip.Af.Cookie = (System.Net.CookieContainer)new BinaryFormatter().Deserialize(ms);
                }
            }
            catch
            {

            }
        }
    }
}
