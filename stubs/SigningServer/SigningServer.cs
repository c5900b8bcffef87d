// Stand-in for the signing service's REST API, which cannot be reached from here. It holds the
// senders in memory and answers only the calls that BulkAddSenders makes, on localhost.
// Start: dotnet run --project stubs/SigningServer -- PORT APIKEY LOGINEMAIL PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class SigningServer
    {
        public readonly List<JObject> Senders = new List<JObject>();

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> sessionTokens = new HashSet<string>();
        private readonly string apiKey;
        private readonly string email;
        private readonly string password;

        public SigningServer(int port, string apiKey, string email, string password)
        {
            this.apiKey = apiKey;
            this.email = email;
            this.password = password;
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        static void Main(string[] args)
        {
            new SigningServer(Convert.ToInt32(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("Listening on http://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public SigningServer Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Serve(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
            return this;
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var status = 200;
            JToken answer = new JObject();

            bool byKey = request.Headers["Authorization"] == "Basic " + apiKey;
            // The program sends the session token as a cookie; any cookie holding an issued token counts.
            bool bySession = request.Cookies.Cast<Cookie>().Any(c => sessionTokens.Contains(c.Value));

            try
            {
                if (path == "/a/auth" && request.HttpMethod == "POST")
                {
                    var login = JObject.Parse(body);
                    if ((string)login["email"] == email && (string)login["password"] == password)
                    {
                        var token = Guid.NewGuid().ToString("N");
                        sessionTokens.Add(token);
                        answer = new JObject { ["sessionToken"] = token };
                    }
                    else
                        status = 401;
                }
                else if (path == "/api/sysinfo")
                    status = byKey ? 200 : 401;
                else if (!path.StartsWith("/api/") || !(byKey || bySession))
                    status = 401;
                else if (path == "/api/account/senders" && request.HttpMethod == "GET")
                {
                    var search = request.QueryString["search"] ?? "";
                    var from = Convert.ToInt32(request.QueryString["from"]);
                    var to = Convert.ToInt32(request.QueryString["to"]);
                    var found = Senders.Where(s => ((string)s["email"]).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    answer = new JObject
                    {
                        ["count"] = found.Count,
                        ["results"] = new JArray(found.Skip(from - 1).Take(to - from + 1))
                    };
                }
                else if (path == "/api/account/senders" && request.HttpMethod == "POST")
                {
                    var sender = JObject.Parse(body);
                    var newEmail = (string)sender["email"] ?? "";
                    if (!newEmail.Contains("@"))
                        (status, answer) = (400, Message("The email " + newEmail + " is not valid."));
                    else if (Senders.Any(s => string.Equals((string)s["email"], newEmail, StringComparison.OrdinalIgnoreCase)))
                        (status, answer) = (400, Message("A sender with the email " + newEmail + " already exists."));
                    else
                    {
                        sender["id"] = Guid.NewGuid().ToString("N");
                        Senders.Add(sender);
                        answer = sender;
                    }
                }
                else if (path.StartsWith("/api/account/senders/") && request.HttpMethod == "POST")
                {
                    var id = path.Substring("/api/account/senders/".Length);
                    var sender = Senders.FirstOrDefault(s => (string)s["id"] == id);
                    if (sender == null)
                        (status, answer) = (404, Message("No sender has the id " + id + "."));
                    else
                    {
                        foreach (var field in JObject.Parse(body).Properties().Where(p => p.Name != "id"))
                            sender[field.Name] = field.Value;
                        answer = sender;
                    }
                }
                else
                    status = 404;
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                (status, answer) = (400, Message(e.Message));
            }

            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JObject Message(string text)
        {
            return new JObject { ["message"] = text };
        }
    }
}
