// Stand-in for AFIP's sign-in portal: its accounts, services and live tickets, read from afip.json and
// shared by every AfipSession, as a server's would be.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Alpha.Afip.LoginV2
{
    internal static class Portal
    {
        internal static readonly Uri Address = new Uri("https://auth.afip.gob.ar/");
        internal const string TicketCookie = "afip_ticket";

        internal record Account(string Cuit, string Password, string Token);
        internal record Service(string Id, string Name);
        private record Data(int SessionMinutes, List<Account> Accounts, List<Service> Services);

        private static readonly Data Config = JsonSerializer.Deserialize<Data>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Portal).Assembly.Location), "afip.json")));
        private static readonly HashSet<string> CaptchaRequired = new HashSet<string>();
        private static readonly Dictionary<string, DateTime> Tickets = new Dictionary<string, DateTime>();

        internal static bool RequiresCaptcha(string Cuit)
        {
            lock (Tickets) return CaptchaRequired.Contains(Cuit);
        }

        /// <summary>
        /// A refused login marks the CUIT, so that its next login asks for a captcha; an accepted one clears it.
        /// The captcha form has no token field, hence CheckToken.
        /// </summary>
        internal static bool CheckCredentials(string Cuit, string Password, string Token, bool CheckToken)
        {
            lock (Tickets)
            {
                var account = Config.Accounts.FirstOrDefault(a => a.Cuit == Cuit);
                var ok = account != null && account.Password == Password && (!CheckToken || account.Token == null || account.Token == Token);

                if (ok) CaptchaRequired.Remove(Cuit); else CaptchaRequired.Add(Cuit);
                return ok;
            }
        }

        internal static string NewCaptcha() => Guid.NewGuid().ToString("N").Substring(0, 6);

        internal static string NewTicket()
        {
            var ticket = Guid.NewGuid().ToString("N");
            lock (Tickets) Tickets[ticket] = DateTime.Now;
            return ticket;
        }

        /// <summary>
        /// A ticket is good while known and used within SessionMinutes; each use renews it, and a bad one is forgotten.
        /// </summary>
        internal static bool UseTicket(string Ticket)
        {
            lock (Tickets)
            {
                if (Ticket == null) return false;

                if (Tickets.TryGetValue(Ticket, out var lastUse) && DateTime.Now - lastUse <= TimeSpan.FromMinutes(Config.SessionMinutes))
                {
                    Tickets[Ticket] = DateTime.Now;
                    return true;
                }

                Tickets.Remove(Ticket);
                return false;
            }
        }

        internal static Service FindService(string Id) => Config.Services.FirstOrDefault(s => s.Id == Id);
    }
}
