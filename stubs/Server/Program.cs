// The stand-in for the PIM web service (stubs/Server): command line, listener, Basic auth and routing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ElveRel.Code.WebService_Layer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveRel.Stubs.Server
{
    /// <summary>
    /// A failure the service reports with its own HTTP status and an ErrorMessagesModel body.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

    public static class Program
    {
        #region Fields

        private static JArray _users;
        private static PimStore _store;

        #endregion

        #region Entry point

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                ["--port"] = "8088", ["--step-ms"] = "100", ["--users"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")
            };
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]) || i + 1 == args.Length)
                {
                    Console.Error.WriteLine("usage: Server.exe [--port 8088] [--users users.json] [--step-ms 100]");
                    return 2;
                }

                options[args[i]] = args[i + 1];
            }

            // Kept as JObjects: the add-in's Utente has an Image getter that throws on a null image.
            _users = JArray.Parse(File.ReadAllText(options["--users"]));
            _store = new PimStore(int.Parse(options["--step-ms"]));
            string prefix = $"http://localhost:{options["--port"]}/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"PIM stand-in listening on {prefix} ({_users.Count} users, step {options["--step-ms"]} ms)");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        #endregion

        #region Requests

        private static void Handle(HttpListenerContext context)
        {
            int status = 200;
            object reply;
            try
            {
                reply = Route(context.Request, Authenticate(context.Request));
            }
            catch (Exception ex)
            {
                status = (ex as ServiceException)?.Status ?? 500;
                reply = new ErrorMessagesModel { Messages = new List<ErrorMessage> { new ErrorMessage { ErrorDescription = ex.Message, ErrorNumber = status } } };
            }

            try
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // The client went away (or Mono already answered, e.g. 411 to a POST without length).
                Console.Error.WriteLine("reply failed: " + ex.Message);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {status}");
        }

        private static object Route(HttpListenerRequest request, JObject user)
        {
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string name = (string)user["Nome"];
            switch ((request.HttpMethod.ToUpperInvariant(), parts[0], parts.Length))
            {
                case ("POST", "jobs", 1):
                    bool.TryParse(request.QueryString["includeValues"], out bool includeValues);
                    return _store.StartJob(request.QueryString["task"], request.QueryString["palletCode"], includeValues, ReadBody(request), user);
                case ("GET", "jobs", 2):
                    return _store.GetJob(parts[1]).GetStatus();
                case ("GET", "jobs", 3) when parts[2] == "file":
                    return _store.GetJob(parts[1]).GetFile();
                case ("DELETE", "jobs", 2):
                    _store.AbortJob(parts[1]);
                    return new JObject();
                case ("POST", "metadata", 1):
                    List<string> ids;
                    try
                    {
                        ids = JsonConvert.DeserializeObject<List<string>>(Encoding.UTF8.GetString(ReadBody(request))) ?? new List<string>();
                    }
                    catch (JsonException)
                    {
                        throw new ServiceException(400, "The body must be a JSON array of unit ids");
                    }

                    return _store.GetMetadata(ids);
                case ("GET", "metadata", 3) when parts[2] == "history":
                    return _store.GetHistory(parts[1]);
                case ("GET", "users", 2):
                    JObject found = (JObject)FindUser(parts[1])?.DeepClone() ?? throw new ServiceException(404, "Unknown user: " + parts[1]);
                    found.Remove("Password");
                    return found;
                case ("GET", "hierarchy", 2) when parts[1] == "roots":
                    return _store.GetRoots();
                case ("GET", "files", 1):
                    return _store.GetFiles(name);
                case ("GET", "files", 2):
                    return _store.GetFile(parts[1], name);
            }

            throw new ServiceException(404, $"Unknown route: {request.HttpMethod} {request.Url.AbsolutePath}");
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        #endregion

        #region Users

        /// <summary>
        /// The caller named by the Basic header. A bad one gets 401 with no challenge: the add-in
        /// sends the header up front.
        /// </summary>
        private static JObject Authenticate(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "", pair = "";
            try
            {
                pair = header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())) : "";
            }
            catch (FormatException)
            {
                // Unreadable credentials are wrong credentials.
            }

            int colon = pair.IndexOf(':');
            JObject user = colon > 0 ? FindUser(pair.Substring(0, colon)) : null;
            if (user == null || (string)user["Password"] != pair.Substring(colon + 1) || user.Value<bool?>("Enabled") == false)
            {
                throw new ServiceException(401, "Invalid user name or password");
            }

            return user;
        }

        private static JObject FindUser(string name)
        {
            return _users.OfType<JObject>().FirstOrDefault(u => string.Equals((string)u["Nome"], name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
