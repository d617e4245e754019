// Stand-in for the Diana server, which cannot be had here. It answers DianaRestClient's discovery
// broadcast on UDP 55555 and the REST requests that the client sends (../shared/JOBS.md), and no more:
// users, tokens and examinees are kept in memory, the examinees' files on disk.
// Usage: DianaServer.exe <identity> <http port> <storage folder> [login:password:fio ...]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.HashFunction.MurmurHash;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DianaServer
{
    class User
    {
        public int Id;
        public string Login;
        public string Password;
        public string Fio;
    }

    class Program
    {
        private const int DISCOVERY_PORT = 55555;
        private static readonly string[] OpenRoutes = { "", "api/Authorization/token", "api/User/FirstUserExists", "api/User/AddFirstUser" };

        private static string _identity;
        private static int _port;
        private static string _storage;
        private static readonly List<User> Users = new List<User>();
        private static readonly Dictionary<string, User> Tokens = new Dictionary<string, User>();
        private static readonly List<JObject> Examinees = new List<JObject>();

        static void Main(string[] args)
        {
            _identity = args[0];
            _port = int.Parse(args[1]);
            _storage = Directory.CreateDirectory(args[2]).FullName;
            foreach (var user in args.Skip(3).Select(a => a.Split(new[] { ':' }, 3)))
            {
                Users.Add(new User { Id = Users.Count + 1, Login = user[0], Password = user[1], Fio = user[2] });
            }

            new Thread(AnswerDiscovery) { IsBackground = true }.Start();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + _port + "/");
            listener.Start();
            Console.WriteLine("Diana server " + _identity + " on port " + _port);
            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        private static void AnswerDiscovery()
        {
            var udp = new UdpClient(DISCOVERY_PORT);
            var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                identity = _identity,
                name = "Diana " + _identity,
                hostName = "localhost",
                baseAddr = "{HOST_NAME}:" + _port + "/"
            }));
            while (true)
            {
                IPEndPoint sender = null;
                var request = udp.Receive(ref sender);
                if (Encoding.UTF8.GetString(request) != "DS_BROADCAST")
                {
                    continue;
                }
                // The client starts listening only after it has sent, as a server across a network is heard.
                Thread.Sleep(100);
                udp.Send(answer, answer.Length, sender);
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var route = request.Url.AbsolutePath.Trim('/');
            byte[] answer;
            var authorization = request.Headers["Authorization"] ?? "";
            Tokens.TryGetValue(authorization.Replace("Bearer ", ""), out User user);
            if (user == null && !OpenRoutes.Contains(route))
            {
                context.Response.StatusCode = 401;
                answer = new byte[0];
            }
            else
            {
                try
                {
                    answer = Answer(route, request.QueryString, ReadBody(request), user);
                }
                catch (Exception e)
                {
                    answer = Error(e.Message);
                }
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + context.Response.StatusCode);
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private static byte[] Answer(string route, NameValueCollection query, byte[] body, User user)
        {
            switch (route)
            {
                case "":
                    return Ok(null);
                case "api/Authorization/token":
                    var signedIn = Users.Find(u => u.Login == query["login"] && u.Password == query["password"]);
                    if (signedIn == null)
                    {
                        return Error("Неверный логин или пароль");
                    }
                    var token = Guid.NewGuid().ToString("N");
                    Tokens[token] = signedIn;
                    return Ok(token);
                case "api/User/FirstUserExists":
                    return Ok(Users.Count > 0);
                case "api/User/AddFirstUser":
                    if (Users.Count > 0)
                    {
                        return Error("Первый пользователь уже создан");
                    }
                    var firstUser = JObject.Parse(Encoding.UTF8.GetString(body));
                    Users.Add(new User { Id = 1, Login = (string)firstUser["Login"], Password = (string)firstUser["Password"], Fio = (string)firstUser["Login"] });
                    return Ok(null);
                case "api/User/UsersList":
                    return Ok(Users.Select(u => new { id = u.Id, fio = u.Fio }));
                case "api/Examinee/AddOrEdit":
                    var data = JObject.Parse(Encoding.UTF8.GetString(body));
                    var examinee = Find((string)data["identity"]);
                    if (examinee == null)
                    {
                        Examinees.Add(new JObject
                        {
                            ["identity"] = data["identity"],
                            ["caption"] = data["caption"],
                            ["path"] = data["path"],
                            ["createDate"] = DateTime.Now.ToString("o"),
                            ["userId"] = user.Id
                        });
                    }
                    else
                    {
                        examinee["caption"] = data["caption"];
                        examinee["path"] = data["path"];
                    }
                    return Ok(null);
                case "api/Examinee/StartUpload":
                    Folder(query["identity"]);
                    return Ok(null);
                case "api/Examinee/FileHashList":
                    return Ok(Directory.GetFiles(Folder(query["identity"])).ToDictionary(Path.GetFileName, Hash));
                case "api/Examinee/Upload":
                    var position = long.Parse(query["Position"]);
                    var uploaded = Path.Combine(Folder(query["Identity"]), Path.GetFileName(query["FileName"]));
                    using (var stream = new FileStream(uploaded, position == 0 ? FileMode.Create : FileMode.Open))
                    {
                        stream.Position = position;
                        stream.Write(body, 0, body.Length);
                    }
                    return Ok(null);
                case "api/Examinee/StopUpload":
                    var folder = Folder(query["identity"]);
                    foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(body)))
                    {
                        var stored = Path.Combine(folder, pair.Key);
                        if (!File.Exists(stored) || Hash(stored) != pair.Value)
                        {
                            return Error("Файл " + pair.Key + " сохранён с ошибкой");
                        }
                    }
                    return Ok(null);
                case "api/Examinee/SortList":
                    var sorted = OfUsers(query["users"]).OrderBy(e => (JValue)e[query["sortBy"]]).ToList();
                    if (query["sortType"] == "desc")
                    {
                        sorted.Reverse();
                    }
                    return Ok(sorted.Skip(int.Parse(query["offset"])).Take(int.Parse(query["count"])));
                case "api/Examinee/SortListCount":
                    return Ok(OfUsers(query["users"]).Count());
                case "api/Examinee/AllUserExaminees":
                    return Ok(Examinees.Where(e => (int)e["userId"] == user.Id));
                case "api/Examinee/Delete":
                    Directory.Delete(Folder(query["identity"]), true);
                    Examinees.Remove(Get(query["identity"]));
                    return Ok(null);
                case "api/Examinee/FileList":
                    return Ok(Directory.GetFiles(Folder(query["identity"])).Select(Path.GetFileName));
                case "api/Examinee/FileSize":
                    return Ok(new FileInfo(StoredFile(query)).Length);
                case "api/Examinee/Download":
                    using (var reader = new BinaryReader(File.OpenRead(StoredFile(query))))
                    {
                        reader.BaseStream.Position = long.Parse(query["position"]);
                        return reader.ReadBytes(int.Parse(query["size"]));
                    }
                case "api/Folder/Content":
                    var path = (query["path"] ?? "").Trim('/');
                    var prefix = path.Length == 0 ? "" : path + "/";
                    var subPaths = Examinees.Select(PathOf).Where(p => p.StartsWith(prefix) && p.Length > prefix.Length);
                    return Ok(new
                    {
                        folders = subPaths.Select(p => p.Substring(prefix.Length).Split('/')[0]).Distinct(),
                        examinees = Examinees.Where(e => PathOf(e) == path)
                    });
                default:
                    return Error("Неизвестный запрос " + route);
            }
        }

        private static JObject Find(string identity)
        {
            return Examinees.Find(e => (string)e["identity"] == identity);
        }

        private static JObject Get(string identity)
        {
            var examinee = Find(identity);
            if (examinee == null)
            {
                throw new Exception("Обследование " + identity + " не найдено");
            }
            return examinee;
        }

        private static string PathOf(JObject examinee)
        {
            return ((string)examinee["path"] ?? "").Trim('/');
        }

        private static string Folder(string identity)
        {
            Get(identity);
            return Directory.CreateDirectory(Path.Combine(_storage, identity)).FullName;
        }

        private static string StoredFile(NameValueCollection query)
        {
            return Path.Combine(Folder(query["identity"]), Path.GetFileName(query["fileName"]));
        }

        private static IEnumerable<JObject> OfUsers(string users)
        {
            var ids = (users ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            return Examinees.Where(e => ids.Count == 0 || ids.Contains((int)e["userId"]));
        }

        private static string Hash(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return MurmurHash3Factory.Instance.Create().ComputeHash(stream).AsBase64String();
            }
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            var input = request.Headers["Content-Encoding"] == "gzip"
                ? new GZipStream(request.InputStream, CompressionMode.Decompress)
                : request.InputStream;
            using (var body = new MemoryStream())
            {
                input.CopyTo(body);
                return body.ToArray();
            }
        }

        private static byte[] Ok(object result)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { status = "ok", errormessage = (string)null, result }));
        }

        private static byte[] Error(string message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { status = "error", errormessage = message, result = (object)null }));
        }
    }
}
