/*
 * Integration tests that start the web service in memory through WebApplicationFactory and call
 * the AfipSession controller's GET actions over HTTP, checking the HTTP status and the JSON body's
 * apiMessage, statusCode and responseObject. ServiceFixture boots the host once for the class and
 * waits until the background refresher has emptied AfipSessionsManager.Sessions, so the tests
 * begin with no sessions. Get, Message and SessionsOf wrap the request, the status check and the
 * filtering of ListSessions by CUIT. Since the session list is static and shared by every host,
 * tests that add sessions remove them before they end.
 */
using Alpha.Afip.LoginV2;
using Alpha.Scrap.SessionManager;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SessionManager.Tests
{
    /// <summary>
    /// Shared by every test of the class through IClassFixture, so its constructor runs once and
    /// the host it starts stays up for all of them.
    /// </summary>
    public class ServiceFixture : WebApplicationFactory<Startup>
    {
        public ServiceFixture()
        {
            // A unit that never logged in: once the refresher's first run at start has dropped it, the tests begin
            AfipSessionsManager.Sessions.Add(new AfipSessionUnit(new AfipSession(), "never-logged-in"));
            // CreateClient forces the host to start; SpinUntil gives false after 30 seconds, and
            // the failed assert then fails every test of the class instead of letting them run
            // with a leftover session.
            CreateClient();
            Assert.True(SpinWait.SpinUntil(() => AfipSessionsManager.Sessions.Count == 0, TimeSpan.FromSeconds(30)));
        }
    }

    // AfipSessionsManager.Sessions is static: all tests stay in this class (one collection, run one by one),
    // each uses its own stand-in account (stubs/Alpha.Afip.LoginV2/afip.json) and removes its sessions.
    public class AfipSessionControllerTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// CuitA logs in with clave1 and no token, CuitB with clave2 and Token=123456, and CuitC
        /// with clave3 drives the captcha flow.
        /// </summary>
        private const string CuitA = "20111111112", CuitB = "27222222223", CuitC = "30333333334";
        private readonly HttpClient Client;

        public AfipSessionControllerTests(ServiceFixture Factory)
        {
            // Each test instance gets its own HttpClient, but all of them reach the same in-memory
            // server.
            Client = Factory.CreateClient();
        }

        /// <summary>
        /// The HTTP status is checked before parsing, so a mismatch shows the status rather than a
        /// parse error; the body must be JSON or JObject.Parse throws. The HTTP status and the
        /// body's statusCode can differ: GetApp with Service=nope comes back as HTTP 200 while the
        /// body says 500.
        /// </summary>
        private async Task<JObject> Get(string Query, HttpStatusCode Expected = HttpStatusCode.OK)
        {
            var response = await Client.GetAsync("/AfipSession/" + Query);
            Assert.Equal(Expected, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private async Task<string> Message(string Query, HttpStatusCode Expected = HttpStatusCode.OK)
        {
            return (string)(await Get(Query, Expected))["apiMessage"];
        }

        /// <summary>
        /// With no sessions, ListSessions sends a message and a responseObject that is no array, so
        /// the cast gives null and an empty array stands in; the filter then keeps only entries
        /// whose cuit matches.
        /// </summary>
        private async Task<JArray> SessionsOf(string Cuit)
        {
            var sessions = (await Get("ListSessions"))["responseObject"] as JArray ?? new JArray();
            return new JArray(sessions.Where(s => (string)s["cuit"] == Cuit));
        }

        [Fact]
        public async Task Login_AddsOneSessionPerCuit()
        {
            Assert.Equal("CUIT can't be null/empty.", await Message("Login?Cuit=&Password=clave1", HttpStatusCode.BadRequest));
            Assert.Equal("Password can't be null/empty.", await Message("Login?Cuit=" + CuitA, HttpStatusCode.BadRequest));

            Assert.Equal("Session added", await Message("Login?Cuit=" + CuitA + "&Password=clave1"));
            // A second login for the same CUIT still answers HTTP 200, only with another message,
            // and the list keeps a single session.
            Assert.Equal("Already have a session for that CUIT.", await Message("Login?Cuit=" + CuitA + "&Password=clave1"));
            Assert.Single(await SessionsOf(CuitA));

            await Get("RemoveSessionByCuit?Cuit=" + CuitA);
        }

        [Fact]
        public async Task Login_WithCaptcha_ReplacesThePendingSession()
        {
            var login = "Login?Cuit=" + CuitC + "&Password=clave3";
            // This refused login makes the portal mark CuitC, so the next login, even with the
            // right password, is asked for a captcha instead.
            Assert.Equal("Something went wrong while adding the session.", await Message("Login?Cuit=" + CuitC + "&Password=wrong"));

            // A body statusCode of 100 (Continue) means a captcha is wanted; its text comes in
            // responseObject.captcha.
            var asked = await Get(login);
            Assert.Equal((int)HttpStatusCode.Continue, (int)asked["statusCode"]);
            var captcha = (string)asked["responseObject"]["captcha"];

            // Not logged in yet: AFIP has no session to select the app with
            Assert.Equal((int)HttpStatusCode.Unauthorized, (int)(await Get("GetApp?Cuit=" + CuitC + "&Service=mcmp"))["statusCode"]);

            // A wrong captcha makes the session ask for a fresh one, so only the newest text can
            // log in from here on.
            var askedAgain = await Get(login + "&Captcha=not-" + captcha);
            Assert.Equal((int)HttpStatusCode.Continue, (int)askedAgain["statusCode"]);
            Assert.NotEqual(captcha, (string)askedAgain["responseObject"]["captcha"]);

            Assert.Equal("Session added", await Message(login + "&Captcha=" + askedAgain["responseObject"]["captcha"]));
            // The session stores the portal's last code as a number, so RESPONSE_CODE.OK is
            // compared as 1.
            Assert.Equal((int)RESPONSE_CODE.OK, (int)(await Get("GetSessionInfo?Cuit=" + CuitC))["responseObject"]["lastKnownStatusCode"]);
            Assert.Single(await SessionsOf(CuitC));

            await Get("RemoveSessionByCuit?Cuit=" + CuitC);
        }

        [Fact]
        public async Task GetApp_SelectsTheServiceOrReportsWhy()
        {
            Assert.Equal("Service can't be null/empty.", await Message("GetApp?Cuit=" + CuitB, HttpStatusCode.BadRequest));
            Assert.Equal("CUIT can't be null/empty.", await Message("GetApp?Service=mcmp", HttpStatusCode.BadRequest));
            Assert.Equal("No session found, use login endpoint to add one.", await Message("GetApp?Cuit=" + CuitB + "&Service=mcmp"));

            // No session but a password: logs in, then selects the app
            var app = await Get("GetApp?Cuit=" + CuitB + "&Service=mcmp&Password=clave2&Token=123456");
            Assert.Equal("OK", (string)app["apiMessage"]);
            Assert.Equal("Mis Comprobantes", (string)app["responseObject"]["appName"]);

            // With KillOnFail=false an unknown service fails with 500 but keeps the session, which
            // the next call with ccma proves by succeeding.
            var kept = await Get("GetApp?Cuit=" + CuitB + "&Service=nope&KillOnFail=false");
            Assert.Equal((int)HttpStatusCode.InternalServerError, (int)kept["statusCode"]);
            Assert.Equal("OK", await Message("GetApp?Cuit=" + CuitB + "&Service=ccma"));

            // Without KillOnFail the same failure drops the session, which also cleans up the one
            // this test created.
            var killed = await Get("GetApp?Cuit=" + CuitB + "&Service=nope");
            Assert.Equal((int)HttpStatusCode.InternalServerError, (int)killed["statusCode"]);
            Assert.Empty(await SessionsOf(CuitB));
        }

        [Fact]
        public async Task GetSessionInfo_ReturnsTheSessionWithItsCookies()
        {
            Assert.Equal("CUIT can't be null/empty.", await Message("GetSessionInfo?Cuit=", HttpStatusCode.BadRequest));
            Assert.Equal("No session found for CUIT " + CuitA, await Message("GetSessionInfo?Cuit=" + CuitA));

            await Get("Login?Cuit=" + CuitA + "&Password=clave1");
            var info = await Get("GetSessionInfo?Cuit=" + CuitA);
            Assert.Equal("Found a session", (string)info["apiMessage"]);
            // The ticket cookie set at login makes this string non-empty.
            Assert.False(string.IsNullOrEmpty((string)info["responseObject"]["cookiesAsBase64String"]));

            await Get("RemoveSessionByCuit?Cuit=" + CuitA);
        }

        [Fact]
        public async Task ListSessions_FiltersById()
        {
            await Get("Login?Cuit=" + CuitA + "&Password=clave1&Id=list-a");
            await Get("Login?Cuit=" + CuitB + "&Password=clave2&Token=123456&Id=list-b");

            // Two only holds if earlier tests left no sessions behind.
            Assert.Equal(2, ((JArray)(await Get("ListSessions"))["responseObject"]).Count);
            var filtered = (JArray)(await Get("ListSessions?Id=list-a"))["responseObject"];
            Assert.Equal(CuitA, (string)filtered.Single()["cuit"]);

            // Without an Id every session goes, as the message below shows with its NULL filter.
            await Get("RemoveSessionsById");
            Assert.Equal("No sessions available! Filtered by ID: NULL", await Message("ListSessions"));
        }

        [Fact]
        public async Task RemoveSessions_ByCuitAndById()
        {
            await Get("Login?Cuit=" + CuitA + "&Password=clave1&Id=rm");
            await Get("Login?Cuit=" + CuitB + "&Password=clave2&Token=123456&Id=rm");
            Assert.Equal("Session removed!", await Message("RemoveSessionByCuit?Cuit=" + CuitA));
            Assert.Equal("Found no sessions for CUIT: " + CuitA, await Message("RemoveSessionByCuit?Cuit=" + CuitA));
            // Only that CUIT's session goes, not another one under the same Id
            Assert.Single(await SessionsOf(CuitB));

            // Only CuitB's session still carries Id rm, hence a count of one.
            Assert.Equal("Removed 1 sessions!", await Message("RemoveSessionsById?Id=rm"));
            Assert.Equal("No sessions available! Filtered by ID: rm", await Message("RemoveSessionsById?Id=rm"));
        }

        [Fact]
        public async Task Refresher_RefreshesLiveSessionsAndDropsTheRest()
        {
            await Get("Login?Cuit=" + CuitA + "&Password=clave1");
            // An unknown CUIT is refused, then asked for a captcha: a session that never logged in
            await Get("Login?Cuit=20000000001&Password=x");
            await Get("Login?Cuit=20000000001&Password=x");
            Assert.Single(await SessionsOf("20000000001"));

            // Another start of the program: its AfipSessionsManager refreshes at once
            using (var another = new WebApplicationFactory<Startup>())
            {
                another.CreateClient();
                SpinWait.SpinUntil(() => AfipSessionsManager.Sessions.All(s => s.Cuit == CuitA), TimeSpan.FromSeconds(30));
            }

            Assert.Empty(await SessionsOf("20000000001"));
            // A refreshCount of 1 expects exactly one refresh since login.
            Assert.Equal(1, (int)(await SessionsOf(CuitA)).Single()["refreshCount"]);

            await Get("RemoveSessionByCuit?Cuit=" + CuitA);
        }

        [Fact]
        public async Task Swagger_ListsTheSixActions()
        {
            // The path names lose their /AfipSession/ prefix and are sorted ordinally, so the
            // comparison fails on any missing, extra or renamed action.
            var paths = (JObject)JObject.Parse(await Client.GetStringAsync("/swagger/v1/swagger.json"))["paths"];
            Assert.Equal(new[] { "GetApp", "GetSessionInfo", "ListSessions", "Login", "RemoveSessionByCuit", "RemoveSessionsById" },
                paths.Properties().Select(p => p.Name.Replace("/AfipSession/", "")).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/swagger/index.html")).StatusCode);
        }
    }
}
