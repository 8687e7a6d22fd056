using Alpha.Afip.LoginV2;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using Alpha.UtilidadesCalnonix.CoreLib.Util;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alpha.Scrap.SessionManager
{
    /// <summary>
    /// Runs the periodic refresh as a hosted service. Startup registers this class both as the
    /// hosted service and as a singleton, which gives two instances. The session list and the
    /// frequency are static so both instances share them.
    /// </summary>
    public class AfipSessionsManager : IHostedService
    {
        private readonly ILogger<AfipSessionsManager> _logger;
        public static int RefreshFrequencyMinutes { get; internal set; }
        /// <summary>
        /// Copy-on-write: writers publish a new list instead of changing the old one, so a reader
        /// holding an older list can keep enumerating it.
        /// </summary>
        public static List<AfipSessionUnit> Sessions { get; internal set; } = new List<AfipSessionUnit>();
        //Quien modifica Sessions la reemplaza bajo este lock, así quien la recorre no la ve cambiar
        private static readonly object SessionsLock = new object();
        private Timer _timer = null;

        public AfipSessionsManager(ILogger<AfipSessionsManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Attempts to find an AfipSessionUnit using the CUIT parameter as source
        /// </summary>
        /// <param name="Cuit"></param>
        /// <returns>Returns the AfipSessionUnit or NULL</returns>
        public AfipSessionUnit TryGetSessionFor(string Cuit)
        {
            // Reads without the lock. When several sessions share a CUIT, the earliest one added
            // wins, because new sessions are appended at the end.
            return Sessions.FirstOrDefault(x => x.Cuit == Cuit);
        }

        /// <summary>
        /// Logs into AFIP with CUIT + password + token and adds a new session object. ID is GUID if no value is provided
        /// </summary>
        /// <param name="Cuit"></param>
        /// <param name="Pass"></param>
        /// <param name="Token"></param>
        /// <param name="Id"></param>
        /// <returns>Returns the result of the login</returns>
        public ResponseAfip AddSession(string Cuit, string Pass, string Token, string Id = null)
        {
            var session = new AfipSession();
            var result = session.login(Cuit, Pass, Token);

            //Si la respuesta del login es OK o pide captcha
            if (result.Code == RESPONSE_CODE.OK || result.Code == RESPONSE_CODE.LOGIN_REQUIRES_CAPTCHA)
            {
                lock (SessionsLock)
                {
                    Sessions = Sessions.Append(new AfipSessionUnit(session, Id ?? Guid.NewGuid().ToString())
                    {
                        CreationDate = DateTime.Now,
                        LastRefresh = DateTime.Now,
                        Cuit = Cuit,
                        LastKnownStatusCode = result.Code
                    }).ToList();
                }
            }
            return result;
        }

        public ResponseAfip AddSessionCaptcha(AfipSessionUnit asu, string Cuit, string Pass, string Captcha, string Id = null)
        {
            var asuafip = asu.Afip;
            // Reuses the pending AfipSession, because the captcha answer belongs to that login
            // attempt.
            var result = asuafip.loginPasswordCaptcha(Cuit, Pass, Captcha);

            //Si la respuesta del login es OK o pide captcha
            if (result.Code == RESPONSE_CODE.OK || result.Code == RESPONSE_CODE.LOGIN_REQUIRES_CAPTCHA)
            {
                lock (SessionsLock)
                {
                    // The unit is replaced rather than updated. The new one gets fresh dates,
                    // RefreshCount 0 and a new GUID unless Id is passed again. On any other result
                    // the old unit stays as it was.
                    RemoveSession(asu);
                    Sessions = Sessions.Append(new AfipSessionUnit(asuafip, Id ?? Guid.NewGuid().ToString())
                    {
                        CreationDate = DateTime.Now,
                        LastRefresh = DateTime.Now,
                        Cuit = Cuit,
                        LastKnownStatusCode = result.Code
                    }).ToList();
                }
            }
            return result;
        }

        /// <summary>
        /// Removes a session
        /// </summary>
        /// <param name="TargetSession"></param>
        internal void RemoveSession(AfipSessionUnit TargetSession)
        {
            // Matches by reference, and removing a unit that is not in the list does nothing. The
            // lock is re-entrant, so callers that already hold it can call this.
            lock (SessionsLock)
            {
                Sessions = Sessions.Where(x => x != TargetSession).ToList();
            }
        }

        private void DoWork(object state)
        {
            _logger.LogInformation(string.Format("About to refresh sessiones, currently have: {0}", Sessions.Count));
            var i = 0;

            // The whole pass holds the lock, so AddSession and RemoveSession wait until every
            // refresh has finished.
            lock (SessionsLock)
            {
                while (i < Sessions.Count)
                {
                    try
                    {
                        var asu = Sessions[i];
                        _logger.LogInformation("Session refresh for: " + asu.Cuit);

                        var result = asu.Refresh();

                        if (result.Code != RESPONSE_CODE.OK)
                        {
                            _logger.LogError("Session refresh result wasn't OK; session will be removed from the manager. Serialized response: " + result.ToJson());
                            RemoveSession(asu);
                            // RemoveSession publishes a list without this unit, so index i already
                            // points at the next one. Stepping back cancels the i++ below.
                            i--;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception keeps the session and moves on to the next one.
                        _logger.LogError(ex, "Ex while refreshing session");
                    }

                    i++;
                }
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Timed Hosted Service running.");

            // A due time of zero runs the first refresh at start-up. A period of zero makes the
            // timer fire only once.
            _timer = new Timer(DoWork, null, TimeSpan.Zero,
                TimeSpan.FromMinutes(RefreshFrequencyMinutes)); //refresheos cada tantos minutos

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Timed Hosted Service is stopping.");

            // Only stops future ticks; a pass that is already running is not awaited.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }
    }
}
