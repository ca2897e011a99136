// Stand-in for the proxy service, for tests and local runs: a small HTTP server answering the service's paths from service-data.json.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace ServiceStub
{
    /// <summary>
    /// Usage: ServiceStub port [data-file]. Answers one request at a time until the process is killed.
    /// Answers are '#'-separated lines; a refusal is "ResultError#message".
    /// </summary>
    public static class Program
    {
        private static ServiceData data;
        /// <summary>
        /// Last number handed out as a backconnect session.
        /// </summary>
        private static int lastSession = 1000;
        /// <summary>
        /// The statistics request carries no account: it answers for the account that signed in last.
        /// </summary>
        private static AccountData lastSignedIn;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "service-data.json");
            data = JsonSerializer.Deserialize<ServiceData>(File.ReadAllText(dataPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/"); // any Host header: the program names its service by domain
            listener.Start();
            Console.WriteLine("listening on " + port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    answer = Answer(context.Request);
                }
                catch (Exception e)
                {
                    answer = "ResultError#" + e.Message;
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.KeepAlive = false;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            NameValueCollection q = HttpUtility.ParseQueryString(request.HttpMethod == "POST"
                ? new StreamReader(request.InputStream).ReadToEnd()
                : request.Url.Query);
            switch (path)
            {
                case "/login": return Login(q, request.LocalEndPoint.ToString());
                case "/list": return List(q);
                case "/proxy": return Obtain(q);
                case "/session": return Session(q);
                case "/dnbl/own": return "ResultOK#" + data.OwnDnbl.GetValueOrDefault(request.Url.Query.TrimStart('?'));
                case "/dnbl/db": SignedIn(q["u"], q["s"]); return "ResultOK#" + Proxy(q["id"]).Dnbl;
                case "/favorites": return Manage(q, SignedIn(q["u"], q["s"]).Favorites);
                case "/blocked": return Manage(q, SignedIn(q["u"], q["s"]).Blocked);
                case "/stat": return Statistics();
                case "/start": return "TalriLix service stand-in";
            }
            if (path == "/check" || path.StartsWith("/check/"))
            {
                string ip = request.RemoteEndPoint.Address.ToString();
                PlaceData place = data.Places.GetValueOrDefault(ip) ?? data.DefaultPlace;
                return string.Join("#", "ResultOK", ip, place.Hostname == string.Empty ? ip : place.Hostname,
                    place.CountryCode, place.Region, place.City, place.Timezone);
            }
            throw new InvalidOperationException("Unknown path " + path);
        }

        /// <summary>
        /// Sign-in (u, p): a new session id each time; the licence is always "Free". The start page is
        /// on host, the address that the request came in on.
        /// </summary>
        private static string Login(NameValueCollection q, string host)
        {
            AccountData account = data.Accounts.Find(a => a.Login == q["u"]);
            if (account == null || account.Password != q["p"])
            {
                throw new InvalidOperationException("Wrong login or password");
            }
            account.Session = Guid.NewGuid().ToString("N");
            lastSignedIn = account;
            return string.Join("#", "ResultOK", account.Session, account.Today, account.LicenceExpired,
                account.DbExpired, account.Left, "Free", "Free") + "\nhttp://" + host + "/start";
        }

        /// <summary>
        /// The account whose current session is s; refuses anything else.
        /// </summary>
        private static AccountData SignedIn(string login, string session)
        {
            AccountData account = data.Accounts.Find(a => a.Login == login);
            if (account == null || account.Session == string.Empty || account.Session != session)
            {
                throw new InvalidOperationException("Session expired, sign in again");
            }
            return account;
        }

        private static ProxyData Proxy(string id)
        {
            ProxyData proxy = data.Proxies.Find(p => p.Id.ToString() == id);
            if (proxy == null)
            {
                throw new InvalidOperationException("Unknown proxy " + id);
            }
            return proxy;
        }

        /// <summary>
        /// Proxies of the countries in c (all when empty), without the account's blocked ones.
        /// </summary>
        private static string List(NameValueCollection q)
        {
            AccountData account = SignedIn(q["u"], q["s"]);
            string[] codes = (q["c"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<string> lines = data.Proxies
                .Where(p => !account.Blocked.Contains(p.Id))
                .Where(p => codes.Length == 0 || codes.Contains(p.CountryCode, StringComparer.OrdinalIgnoreCase))
                .Select(p => string.Join("#", p.Id, p.Kind, p.Ip, p.Hostname, p.CountryCode, p.Region, p.City,
                    p.Ping, p.Uptime, account.Favorites.Contains(p.Id) ? 1 : 0))
                .ToList();
            lines.Insert(0, "ResultOK#" + lines.Count);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Obtain (u, s, i, bfz): takes one from the account's left counter and adds one to today's.
        /// </summary>
        private static string Obtain(NameValueCollection q)
        {
            AccountData account = SignedIn(q["u"], q["s"]);
            ProxyData proxy = Proxy(q["i"]);
            if (account.Left <= 0)
            {
                throw new InvalidOperationException("No proxies left");
            }
            account.Left--;
            account.Today++;
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            account.ObtainedPerDay[day] = account.ObtainedPerDay.GetValueOrDefault(day) + 1;
            if (proxy.Kind == "external")
            {
                return string.Join("#", "ResultOK", proxy.Ip, proxy.Hostname, proxy.Port, account.Left, account.Today, proxy.Dnbl);
            }
            string answer = string.Join("#", "ResultOK", proxy.Ip, proxy.Hostname, proxy.RedirectIp, proxy.RedirectPort,
                account.Left, account.Today, proxy.Dnbl, q["bfz"] ?? "49152");
            if (proxy.Kind == "internal")
            {
                answer += "#" + ++lastSession + "#" + ++lastSession + "#";
            }
            return answer;
        }

        /// <summary>
        /// New backconnect session (u, s, i, bfz, rip, rp) for an internal proxy.
        /// </summary>
        private static string Session(NameValueCollection q)
        {
            SignedIn(q["u"], q["s"]);
            if (Proxy(q["i"]).Kind != "internal")
            {
                throw new InvalidOperationException("Not a backconnect proxy " + q["i"]);
            }
            return "ResultOK#" + ++lastSession + "#" + (q["bfz"] ?? "49152");
        }

        /// <summary>
        /// Adds (c=a) or removes (c=r) the known ids of i in the account's favourites or block list.
        /// </summary>
        private static string Manage(NameValueCollection q, HashSet<uint> set)
        {
            IEnumerable<uint> ids = (q["i"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => Proxy(id.Trim()).Id).ToList();
            switch (q["c"])
            {
                case "a": set.UnionWith(ids); break;
                case "r": set.ExceptWith(ids); break;
                default: throw new InvalidOperationException("Unknown command " + q["c"]);
            }
            return "ResultOK#" + set.Count;
        }

        /// <summary>
        /// Proxies obtained per day by the account that signed in last.
        /// </summary>
        private static string Statistics()
        {
            if (lastSignedIn == null)
            {
                throw new InvalidOperationException("Not signed in");
            }
            return string.Join("\n", new[] { "ResultOK#" + lastSignedIn.ObtainedPerDay.Count }
                .Concat(lastSignedIn.ObtainedPerDay.Select(d => d.Key + "#" + d.Value)));
        }
    }
}
