/*
 * Stand-in for the nine property websites, which cannot be reached from here. One HttpListener
 * takes proxy-style requests for every site and hands each to the Site whose Hosts hold the
 * request's host. Sessions, stored listings, uploads and captcha codes live in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SiteStubs
{
    public class StubServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Dictionary<string, string>> sessions = new Dictionary<string, Dictionary<string, string>>();

        public StubServer(int port, string user, string password)
        {
            Port = port;
            User = user;
            Password = password;
            Sites = typeof(Site).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Site)) && !t.IsAbstract)
                .Select(t => (Site)Activator.CreateInstance(t)).ToList();
            foreach (Site site in Sites)
            {
                site.Server = this;
            }
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public int Port { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public List<Site> Sites { get; private set; }
        /// <summary>The code of the captcha image drawn last, on any site.</summary>
        public string LastCaptcha { get; set; }

        public T Site<T>() where T : Site
        {
            return Sites.OfType<T>().First();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        /// <summary>Ends every session, as a site does when a login times out.</summary>
        public void EndSessions()
        {
            lock (sessions)
            {
                sessions.Clear();
            }
        }

        internal Dictionary<string, string> GetSession(string id, bool create)
        {
            lock (sessions)
            {
                Dictionary<string, string> s;
                if (id != null && sessions.TryGetValue(id, out s))
                {
                    return s;
                }
                if (!create)
                {
                    return null;
                }
                s = new Dictionary<string, string>();
                sessions[id] = s;
                return s;
            }
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            try
            {
                string raw = ctx.Request.RawUrl;
                Uri url = raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(raw) : new Uri("http://" + ctx.Request.Headers["Host"] + raw);
                Site site = Sites.FirstOrDefault(s => s.Hosts.Contains(url.Host.ToLowerInvariant()));
                if (site == null)
                {
                    ctx.Response.StatusCode = 502;
                    ctx.Response.Close();
                    return;
                }
                var req = new Req(this, site, ctx, url);
                lock (site)
                {
                    site.Handle(req);
                }
                if (!req.Answered)
                {
                    req.Send("<html><body>404 Not Found</body></html>", 404);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                try
                {
                    ctx.Response.StatusCode = 500;
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
