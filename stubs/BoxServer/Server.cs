// Working replacement of the box server, the site's own backend that can't be had here. It does
// every call of shared box-api.md over HttpListener: the home page from data/home.json, members
// from data/members.json, tokens kept in data/sessions.json (made at run time) so that logins
// outlive the server, WeChat codes held in memory, images from data/images and launchers from
// data/downloads. POST /api/box/wechat/message stands in for the message that a user sends to
// the WeChat official account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BoxServer
{
    public sealed class Server : IDisposable
    {
        private static readonly string[] ImageKeys = { "logo_url", "image_url", "cover_url" };
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly string _dataDir;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private string SessionsFile { get { return Path.Combine(_dataDir, "sessions.json"); } }
        private readonly Dictionary<string, WechatCode> _codes = new Dictionary<string, WechatCode>();

        // How long a WeChat login code lives, in seconds.
        public int WechatSeconds = 300;

        private sealed class WechatCode
        {
            public string Code;
            public DateTime ExpiresAt;
            public string Email;
            public bool Used;
        }

        public Server(string dataDir, int port)
        {
            _dataDir = dataDir;
            if (File.Exists(SessionsFile)) _sessions = _json.Deserialize<Dictionary<string, string>>(File.ReadAllText(SessionsFile, Encoding.UTF8));
            _listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (Server server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), port))
            {
                server.Start();
                Console.WriteLine("Box server replacement listening on http://localhost:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/images/")) SendFile(context, "images", "image/png");
                else if (path.StartsWith("/downloads/")) SendFile(context, "downloads", "application/octet-stream");
                else
                {
                    switch (request.HttpMethod + " " + path)
                    {
                        case "GET /api/box/home": Send(context, 200, Home(request)); break;
                        case "POST /api/box/login": Login(context); break;
                        case "GET /api/box/me": Me(context); break;
                        case "POST /api/box/logout": Logout(context); break;
                        case "POST /api/box/wechat/code": WechatCodeReply(context); break;
                        case "GET /api/box/wechat/poll": WechatPoll(context); break;
                        case "POST /api/box/wechat/message": WechatMessage(context); break;
                        default: Send(context, 404, Message("接口不存在：" + path)); break;
                    }
                }
            }
            catch (Exception ex)
            {
                try { Send(context, 500, Message(ex.Message)); } catch (Exception) { }
            }
        }

        // The home data as the site administrator keeps it, with image URLs made absolute from the
        // request's own host and each launcher's MD5 computed from the file that is served.
        private Dictionary<string, object> Home(HttpListenerRequest request)
        {
            Dictionary<string, object> home = ReadData("home.json") as Dictionary<string, object>;
            Complete(home, request.Url.GetLeftPart(UriPartial.Authority));
            return home;
        }

        private void Complete(object node, string origin)
        {
            object[] array = node as object[];
            if (array != null)
            {
                foreach (object item in array) Complete(item, origin);
                return;
            }
            Dictionary<string, object> dict = node as Dictionary<string, object>;
            if (dict == null) return;
            foreach (string key in dict.Keys.ToList())
            {
                string text = dict[key] as string;
                if (text != null && text.StartsWith("/") && ImageKeys.Contains(key)) dict[key] = origin + text;
                else if (key == "launcher_url") dict["launcher_md5"] = LauncherMd5(text);
                else Complete(dict[key], origin);
            }
        }

        private string LauncherMd5(string url)
        {
            if (url == null || !url.StartsWith("/downloads/")) return "";
            string file = Path.Combine(_dataDir, "downloads", Path.GetFileName(url));
            if (!File.Exists(file)) return "";
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        private void Login(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadBody(context.Request);
            string email = Field(body, "email");
            Dictionary<string, object> member = FindMember(email);
            if (member == null || Field(member, "password") != Field(body, "password"))
            {
                Send(context, 401, Message("邮箱或密码错误。"));
                return;
            }
            Send(context, 200, SignIn(member));
        }

        private void Me(HttpListenerContext context)
        {
            string email;
            lock (_lock) _sessions.TryGetValue(BearerToken(context.Request), out email);
            Dictionary<string, object> member = FindMember(email);
            if (member == null)
            {
                Send(context, 401, Message("登录已失效，请重新登录。"));
                return;
            }
            Send(context, 200, new Dictionary<string, object> { { "member", PublicMember(member) } });
        }

        private void Logout(HttpListenerContext context)
        {
            lock (_lock)
            {
                _sessions.Remove(BearerToken(context.Request));
                SaveSessions();
            }
            Send(context, 200, Message("已退出登录。"));
        }

        private void WechatCodeReply(HttpListenerContext context)
        {
            string code;
            string pollToken = NewToken();
            lock (_lock)
            {
                do { code = (100000 + RandomNumber() % 900000).ToString(); }
                while (_codes.Values.Any(c => c.Code == code && !c.Used && c.ExpiresAt > DateTime.UtcNow));
                _codes[pollToken] = new WechatCode { Code = code, ExpiresAt = DateTime.UtcNow.AddSeconds(WechatSeconds) };
            }
            Send(context, 200, new Dictionary<string, object>
            {
                { "code", code },
                { "poll_token", pollToken },
                { "expires_in", WechatSeconds },
                { "qr_url", context.Request.Url.GetLeftPart(UriPartial.Authority) + "/images/wechat-qr.png" }
            });
        }

        private void WechatPoll(HttpListenerContext context)
        {
            WechatCode entry;
            string email = null;
            string status;
            lock (_lock)
            {
                _codes.TryGetValue(context.Request.QueryString["poll_token"] ?? "", out entry);
                if (entry == null) status = null;
                else if (entry.Used) status = "used";
                else if (entry.Email != null)
                {
                    entry.Used = true;
                    email = entry.Email;
                    status = "confirmed";
                }
                else status = DateTime.UtcNow > entry.ExpiresAt ? "expired" : "pending";
            }
            if (status == null) Send(context, 404, Message("登录码不存在。"));
            else if (email != null) Send(context, 200, SignIn(FindMember(email)));
            else Send(context, 200, new Dictionary<string, object> { { "status", status } });
        }

        private void WechatMessage(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadBody(context.Request);
            string code = Field(body, "code");
            Dictionary<string, object> member = FindMember(Field(body, "email"));
            if (member == null)
            {
                Send(context, 404, Message("没有这个会员。"));
                return;
            }
            WechatCode entry;
            lock (_lock)
            {
                entry = _codes.Values.FirstOrDefault(c => c.Code == code && !c.Used && c.Email == null && c.ExpiresAt > DateTime.UtcNow);
                if (entry != null) entry.Email = Field(member, "email");
            }
            if (entry == null) Send(context, 404, Message("登录码无效或已过期。"));
            else Send(context, 200, Message("登录码已确认。"));
        }

        private Dictionary<string, object> SignIn(Dictionary<string, object> member)
        {
            string token = NewToken();
            lock (_lock)
            {
                _sessions[token] = Field(member, "email");
                SaveSessions();
            }
            return new Dictionary<string, object> { { "token", token }, { "member", PublicMember(member) } };
        }

        // Called under _lock.
        private void SaveSessions()
        {
            File.WriteAllText(SessionsFile, _json.Serialize(_sessions), Encoding.UTF8);
        }

        private Dictionary<string, object> FindMember(string email)
        {
            if (string.IsNullOrEmpty(email)) return null;
            return ((object[])ReadData("members.json")).Cast<Dictionary<string, object>>()
                .FirstOrDefault(m => string.Equals(Field(m, "email"), email.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static Dictionary<string, object> PublicMember(Dictionary<string, object> member)
        {
            return new Dictionary<string, object>
            {
                { "name", member["name"] },
                { "vip", member["vip"] },
                { "balance_yuan", member["balance_yuan"] },
                { "member_id", member["member_id"] }
            };
        }

        private static string BearerToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") ? header.Substring(7).Trim() : "";
        }

        private object ReadData(string name)
        {
            return _json.DeserializeObject(File.ReadAllText(Path.Combine(_dataDir, name), Encoding.UTF8));
        }

        private Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return _json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
            }
        }

        private static string Field(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        private static Dictionary<string, object> Message(string text)
        {
            return new Dictionary<string, object> { { "message", text } };
        }

        private static string NewToken()
        {
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static int RandomNumber()
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        private void SendFile(HttpListenerContext context, string folder, string contentType)
        {
            string file = Path.Combine(_dataDir, folder, Path.GetFileName(context.Request.Url.AbsolutePath));
            if (!File.Exists(file))
            {
                Send(context, 404, Message("文件不存在。"));
                return;
            }
            Write(context, 200, contentType, File.ReadAllBytes(file));
        }

        private void Send(HttpListenerContext context, int status, object body)
        {
            Write(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_json.Serialize(body)));
        }

        private static void Write(HttpListenerContext context, int status, string contentType, byte[] data)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
