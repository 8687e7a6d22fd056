/*
 * Exposes GET endpoints over the session manager: log in (including a captcha round trip), open an
 * AFIP app through a CUIT's session, and inspect, list or remove sessions. Lookup by CUIT takes
 * the first match, while listing and bulk removal filter by the caller-given or generated Id.
 * Apart from missing-parameter checks, which return a real 400, responses are HTTP 200 and carry
 * the actual outcome as the HttpStatusCode inside ApiResponseWrapper. The usual flow is Login, a
 * second Login with Captcha if one was asked for, then repeated GetApp calls.
 */
using Alpha.Afip.LoginV2;
using Alpha.UtilidadesCalnonix.CoreLib.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;

namespace Alpha.Scrap.SessionManager.Controllers
{
    [ApiController]
    [Route("[controller]/[action]")]
    public class AfipSessionController : ControllerBase
    {
        private readonly ILogger<AfipSessionController> _logger;
        /// <summary>
        /// The session list and its lock are static in AfipSessionsManager, so this instance and
        /// the timer that refreshes sessions work on the same list.
        /// </summary>
        private readonly AfipSessionsManager SessionManager;

        public AfipSessionController(ILogger<AfipSessionController> logger, AfipSessionsManager SessionManager)
        {
            _logger = logger;
            this.SessionManager = SessionManager;
        }

        [HttpGet]
        public IActionResult GetApp(string Cuit, string Service, string Password = null, string Token = null, bool KillOnFail = true, string Id = null)
        {
            if (string.IsNullOrWhiteSpace(Service))
            {
                return BadRequest(new ApiResponseWrapper<object>("Service can't be null/empty.", HttpStatusCode.BadRequest, null));
            }

            if (string.IsNullOrWhiteSpace(Cuit))
            {
                return BadRequest(new ApiResponseWrapper<object>("CUIT can't be null/empty.", HttpStatusCode.BadRequest, null));
            }

            var session = SessionManager.TryGetSessionFor(Cuit);

            if (session == null)
            {
                // Without a password there is no way to create a session here, so the caller is
                // pointed to Login instead.
                if (!string.IsNullOrWhiteSpace(Password)) //Si recibí la password, me logueo
                {
                    _logger.LogInformation("Found no session for CUIT " + Cuit + ", but received a password: trying to login.");

                    var newSessionResult = SessionManager.AddSession(Cuit, Password, Token, Id);

                    // LOGIN_REQUIRES_CAPTCHA is not OK, so this returns a failure even though
                    // AddSession has stored the session in captcha state. A later Login with
                    // Captcha can continue it.
                    if (newSessionResult.Code != RESPONSE_CODE.OK)
                    {
                        _logger.LogInformation("Failed to login with provided credentials.");
                        return Ok(new ApiResponseWrapper<object>(@"No session found, and couldn't login with provided credentials", HttpStatusCode.BadRequest, newSessionResult));
                    }
                    else
                    {
                        _logger.LogInformation("Successfully added new session.");
                        // AddSession returns only the AFIP response, so the new unit is fetched
                        // again by CUIT, as the first match.
                        session = SessionManager.TryGetSessionFor(Cuit); //Busco de nuevo
                    }
                }
                else
                {
                    _logger.LogInformation("Found no session for CUIT " + Cuit + ".");
                    return Ok(new ApiResponseWrapper<object>(@"No session found, use login endpoint to add one.", HttpStatusCode.BadRequest, null));
                }
            }

            //AHORA, USANDO LA SESSION DE ALGUNA MANERA, TE PEGO UN GET 
            var appResponse = session.Afip.selectAppAfip(Service);

            //ESTE ES EL ESCENARIO DONDE AFIP PERDIO EL LOGIN (FALTAN COOKIES)
            if (appResponse.Response.Code == RESPONSE_CODE.MISSING_COOKIES)
            {
                // Missing cookies are checked before the general non-OK case, so this session is
                // kept even when KillOnFail is true and is reported as Unauthorized inside the
                // wrapper.
                var msg = "Something went wrong while getting app " + Service + " for CUIT " + Cuit + ".";
                _logger.LogError(msg + ", response: " + JsonConvert.SerializeObject(appResponse));

                return StatusCode(200, new ApiResponseWrapper<ResponseAfip>(msg, HttpStatusCode.Unauthorized, appResponse.Response));
            }

            //LA RESPUESTA FUE TODA MAL
            if (appResponse.Response.Code != RESPONSE_CODE.OK)
            {
                //Si está seteado killonfail, debo borrar la sesion
                if (KillOnFail)
                {
                    // After removal, the next GetApp for this CUIT needs a Password again, or a
                    // prior Login, to get a session.
                    var msg = "Something went wrong while getting app " + Service + " for CUIT " + Cuit + ". This is consider fatal, hence the session used will be deleted.";
                    _logger.LogError(msg + ", response: " + JsonConvert.SerializeObject(appResponse));
                    SessionManager.RemoveSession(session);

                    return StatusCode(200, new ApiResponseWrapper<ResponseAfip>(msg, HttpStatusCode.InternalServerError, appResponse.Response));
                }
                else
                {
                    var msg = "Something went wrong while getting app " + Service + " for CUIT " + Cuit + ".";
                    _logger.LogError(msg + ", response: " + JsonConvert.SerializeObject(appResponse));

                    return StatusCode(200, new ApiResponseWrapper<ResponseAfip>(msg, HttpStatusCode.InternalServerError, appResponse.Response));
                }
            }
            else //EL RESPONSE ES OK. DEVUELVO ESTE RESULTADO
            {
                // On success the whole ResponseAppAfip is returned, not just its Response part as
                // in the error branches.
                return StatusCode(200, new ApiResponseWrapper<ResponseAppAfip>("OK", HttpStatusCode.OK, appResponse));
            }
        }

        [HttpGet]
        public IActionResult Login(string Cuit, string Password, string Token, string Id = null, string Captcha = null)
        {
            if (string.IsNullOrWhiteSpace(Cuit))
            {
                return BadRequest(new ApiResponseWrapper<object>("CUIT can't be null/empty.", HttpStatusCode.BadRequest));
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                return BadRequest(new ApiResponseWrapper<object>("Password can't be null/empty.", HttpStatusCode.BadRequest));
            }

            ResponseAfip afipResponse = null;

            //Miro si ya hay sesiones para ese cuit
            var ss = SessionManager.TryGetSessionFor(Cuit);

            //si hay sesion asociada a este cuit
            if (ss != null)
            {
                //Si la sesion termino OK, es porque andaba bien y estoy reintentanto loguear. No hace falta.
                if (ss.LastKnownStatusCode == RESPONSE_CODE.OK)
                {
                    // An existing OK session short-circuits the login, and the credentials sent
                    // are not compared with it.
                    return Ok(new ApiResponseWrapper<object>("Already have a session for that CUIT.", HttpStatusCode.OK));
                }
                //si no fue ok, es porque capaz me dieron el captcha
                else if (ss.LastKnownStatusCode == RESPONSE_CODE.LOGIN_REQUIRES_CAPTCHA)
                {
                    if (!string.IsNullOrWhiteSpace(Captcha))
                    {
                        // AddSessionCaptcha reuses the same AfipSession object but replaces its
                        // unit with a new one. For example, with Id null the unit gets a fresh
                        // GUID, so the Id seen earlier no longer matches.
                        afipResponse = SessionManager.AddSessionCaptcha(ss, Cuit, Password, Captcha, Id);
                    }
                    else //no me mandaron captcha, creo nueva sesion
                    {
                        // Without a captcha answer, the pending session is dropped and a full
                        // login starts over, which may ask for a new captcha.
                        SessionManager.RemoveSession(ss);
                        afipResponse = SessionManager.AddSession(Cuit, Password, Token, Id);
                    }
                }
                else
                {
                    // Any other stored status ends here. afipResponse is still null, so the
                    // wrapper carries no AFIP payload.
                    return StatusCode(200, new ApiResponseWrapper<ResponseAfip>("Found a session, but its status code was unexpected: " + ss.LastKnownStatusCode.ToString() + ".", HttpStatusCode.BadRequest, afipResponse));
                }
            }
            else
            {
                afipResponse = SessionManager.AddSession(Cuit, Password, Token, Id);
            }

            if (afipResponse.Code == RESPONSE_CODE.LOGIN_REQUIRES_CAPTCHA)
            {
                // Continue inside the wrapper tells the client to call Login again with the same
                // Cuit and Password plus the Captcha solution.
                return StatusCode(200, new ApiResponseWrapper<ResponseAfip>("Please return the solution to the attached captcha!", HttpStatusCode.Continue, afipResponse));
            }
            else if (afipResponse.Code != RESPONSE_CODE.OK)
            {
                // A result that is neither OK nor captcha was not stored by the manager, so
                // nothing is left to clean up.
                return StatusCode(200, new ApiResponseWrapper<ResponseAfip>("Something went wrong while adding the session.", HttpStatusCode.BadRequest, afipResponse));
            }

            else
            {
                return Ok(new ApiResponseWrapper<ResponseAfip>("Session added", HttpStatusCode.OK, afipResponse));
            }
        }

        [HttpGet]
        public IActionResult GetSessionInfo(string Cuit)
        {
            if (string.IsNullOrWhiteSpace(Cuit))
            {
                return BadRequest(new ApiResponseWrapper<object>("CUIT can't be null/empty.", HttpStatusCode.BadRequest));
            }

            var ss = SessionManager.TryGetSessionFor(Cuit);

            if (ss == null)
            {
                // A missing session is reported as InternalServerError inside an HTTP 200
                // response.
                return Ok(new ApiResponseWrapper<object>("No session found for CUIT " + Cuit, HttpStatusCode.InternalServerError));
            }
            else
            {
                // The unit is serialized with the reference-loop setting from Startup, so back
                // references inside the AFIP session are skipped.
                return Ok(new ApiResponseWrapper<AfipSessionUnit>("Found a session", HttpStatusCode.OK, ss));
            }
        }

        [HttpGet]
        public IActionResult ListSessions(string Id = null)
        {
            // A blank Id means no filter. Where binds to the list object Sessions refers to at
            // this moment, and the manager replaces that list instead of changing it, so the lazy
            // query keeps seeing this snapshot.
            var lst = AfipSessionsManager.Sessions.Where(x => string.IsNullOrWhiteSpace(Id) || x.Id == Id);

            if (lst == null || !lst.Any())
            {
                return Ok(new ApiResponseWrapper<object>("No sessions available! Filtered by ID: " + (Id ?? "NULL"), HttpStatusCode.OK));
            }
            else
            {
                return Ok(new ApiResponseWrapper<object>("Found sessions! Filtered by ID: " + (Id ?? "NULL"), HttpStatusCode.OK, lst));
            }
        }

        [HttpGet]
        public IActionResult RemoveSessionByCuit(string Cuit)
        {
            // Removes only the first session whose CUIT matches, even if more than one exists.
            var ss = SessionManager.TryGetSessionFor(Cuit);

            if (ss == null)
            {
                return Ok(new ApiResponseWrapper<object>("Found no sessions for CUIT: " + Cuit, HttpStatusCode.OK));
            }
            else
            {
                SessionManager.RemoveSession(ss);
                return Ok(new ApiResponseWrapper<object>("Session removed!", HttpStatusCode.OK));
            }
        }

        [HttpGet]
        public IActionResult RemoveSessionsById(string Id)
        {
            // A blank Id matches every session, so calling this without an Id removes them all.
            var lst = AfipSessionsManager.Sessions.Where(x => string.IsNullOrWhiteSpace(Id) || x.Id == Id);

            if (lst == null || !lst.Any())
            {
                return Ok(new ApiResponseWrapper<object>("No sessions available! Filtered by ID: " + (Id ?? "NULL"), HttpStatusCode.OK));
            }
            else
            {
                foreach (var z in lst)
                {
                    // Each removal swaps in a new list while lst keeps enumerating the earlier
                    // snapshot, so the loop is not disturbed. For example, three sessions with Id
                    // "a" give three removals and the message "Removed 3 sessions!".
                    SessionManager.RemoveSession(z);
                }

                return Ok(new ApiResponseWrapper<object>("Removed " + lst.Count() + " sessions!", HttpStatusCode.OK));
            }
        }
    }
}
