/*
 * Runs the client class end to end, as the COM host would, against a DianaServer.exe process that
 * each test starts for itself, covering discovery, connection checks, sign-in, user and examinee
 * lists, folder export and import, cancelling, and editing the hosts file. Each test instance gets
 * a fresh temporary working directory that is made current, so the relative hosts file and the
 * server's relative "storage" folder both end up inside it; Dispose kills the server and deletes
 * that directory. Background jobs are awaited by polling GetState, with 0 read as idle and 5 as
 * error. Input files are built from seeded random bytes, so a test can regenerate the expected
 * content instead of keeping it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using Client = Soltenia.DianaRestClient;

// The stub server's UDP port and the client's are fixed: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DianaRestClient.Tests
{
    // Each test runs Soltenia.DianaRestClient as the COM host does, against its own stub Diana server,
    // inside stubs/netns (the README's test command), in a fresh working directory holding the hosts file.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Given to the server as its identity and to Init as the server to look for; a client
        /// initialised with any other identity finds no server (see NoServerWithThatIdentity).
        /// </summary>
        private const string Identity = "diana-test";
        /// <summary>
        /// A relative path, so it resolves against the working directory set in the constructor;
        /// the tests expect the client to read and write the hosts file at this relative location.
        /// </summary>
        private const string HostsFile = @"drivers\etc\hosts";
        /// <summary>
        /// 0x80000 is 524288 bytes; file sizes are built as multiples of it, e.g. BlockSize * 2 +
        /// 100 gives two full blocks plus a short third, and BlockSize * 48 (24 MiB) is long enough
        /// that a cancel or a deletion falls in the middle of a transfer.
        /// </summary>
        private const int BlockSize = 0x80000;
        /// <summary>
        /// Static and incremented before each use, so the first server listens on 18081 and every
        /// later server in the same run gets a new port, never one that a killed server from an
        /// earlier test may still hold.
        /// </summary>
        private static int _port = 18080;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory.
        /// </summary>
        private readonly string _work = Path.Combine(Path.GetTempPath(), "diana-" + Guid.NewGuid().ToString("N"));
        private Process _server;

        public JobTests()
        {
            // The client blocks pool threads on its HTTP calls; enough of them keeps its background jobs prompt.
            ThreadPool.SetMinThreads(16, 16);
            Directory.CreateDirectory(_work);
            // Making _work current also gives it to the server process, which inherits the current
            // directory because UseShellExecute is false and no WorkingDirectory is set; its
            // "storage" argument therefore resolves to the folder that Stored builds paths into.
            Environment.CurrentDirectory = _work;
            // Each test starts with an empty hosts file, so whatever
            // ConnectionCheckWritesTheHostsFile finds in it can only have been written by the
            // client.
            File.WriteAllText(HostsFile, "");
        }

        /// <summary>
        /// The server is killed and awaited before the directory is deleted, so it is no longer
        /// running or writing into storage while the tree is removed.
        /// </summary>
        public void Dispose()
        {
            if (_server != null)
            {
                _server.Kill();
                _server.WaitForExit();
            }
            Directory.Delete(_work, true);
        }

        /// <summary>
        /// Users are passed as "login:password:fio" arguments, which the server splits at the first
        /// two colons and numbers 1, 2, ... in order; the arguments are joined with spaces, so no
        /// value may contain a space.
        /// </summary>
        private void StartServer(params string[] users)
        {
            var started = new ManualResetEventSlim();
            _server = new Process
            {
                StartInfo = new ProcessStartInfo("mono", string.Join(" ",
                    new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DianaServer.exe"), Identity, (++_port).ToString(), "storage" }.Concat(users)))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // Any output line sets the event; the server's first line is its banner, printed after
            // the HTTP listener has started and the discovery thread has been launched, so once it
            // appears the server can take requests.
            _server.OutputDataReceived += (sender, e) => started.Set();
            _server.Start();
            _server.BeginOutputReadLine();
            // Fails the test if the server prints nothing within 10 seconds.
            Assert.True(started.Wait(10000));
        }

        private Client Connect(string login = "admin", string password = "secret")
        {
            var client = new Client();
            client.Init(Identity, login, password, false);
            return client;
        }

        /// <summary>
        /// Starts admin with id 1 and doctor with id 2; later tests rely on those ids when they
        /// filter by user or import as user 1.
        /// </summary>
        private Client StartServerAndConnect()
        {
            StartServer("admin:secret:Admin", "doctor:pass:Doctor");
            return Connect();
        }

        /// <summary>
        /// Creates _work/data/&lt;name&gt; holding file0, file1, ... with the given contents; with
        /// no arrays it gives an empty folder, and the full path is returned.
        /// </summary>
        private string Folder(string name, params byte[][] files)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_work, "data", name)).FullName;
            for (var i = 0; i < files.Length; ++i)
            {
                File.WriteAllBytes(Path.Combine(folder, "file" + i), files[i]);
            }
            return folder;
        }

        /// <summary>
        /// Seeding with the size means the same size always yields the same bytes, so a test calls
        /// Bytes(10) again to get the expected content; two files of equal size are therefore
        /// identical.
        /// </summary>
        private static byte[] Bytes(int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// The path where the server keeps an examinee's files,
        /// storage/&lt;identity&gt;/&lt;fileName&gt;; with the default empty fileName Path.Combine
        /// returns the examinee's folder itself.
        /// </summary>
        private string Stored(string identity, string fileName = "")
        {
            return Path.Combine(_work, "storage", identity, fileName);
        }

        /// <summary>
        /// Gives up silently after 60 seconds; callers assert afterwards, so a timeout shows up as
        /// a failed assertion on the state rather than here.
        /// </summary>
        private static void WaitUntil(Func<bool> done)
        {
            var deadline = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < deadline && !done())
            {
                Thread.Sleep(10);
            }
        }

        // Export and import run in the background and set their state once started: give them a moment, then poll.
        private static void WaitWhileBusy(Client client)
        {
            Thread.Sleep(300);
            WaitUntil(() => client.GetState() == 0 || client.GetState() == 5);
        }

        /// <summary>
        /// StartExportExaminee takes the caption before the identity; the caption defaults to the
        /// identity, and the export must end idle (0), not in error.
        /// </summary>
        private static void Export(Client client, string identity, string folder, string caption = null, string path = "", string addFilesListJSON = null)
        {
            Assert.True(client.StartExportExaminee(caption ?? identity, identity, path, folder, addFilesListJSON));
            WaitWhileBusy(client);
            Assert.Equal(0, client.GetState());
        }

        private static string[] Captions(string listJSON)
        {
            return JArray.Parse(listJSON).Select(e => (string)e["caption"]).ToArray();
        }

        [Fact]
        public void ServerSearchFindsTheServer()
        {
            StartServer();
            var client = Connect();
            // With the known hosts cleared, the single entry asserted below can only come from the
            // broadcast answer.
            client.ClearKnownHosts();
            Assert.True(client.StartServerSearch());
            Thread.Sleep(1000);
            Assert.True(client.GetServerList(out string listJSON));
            client.StopServerSearch();
            Assert.Equal(Identity, (string)JArray.Parse(listJSON).Single()["identity"]);
        }

        [Fact]
        public void ServerThatAnswersTwiceIsListedOnce()
        {
            StartServer();
            var client = Connect();
            client.AddKnownHost("10.55.0.1");
            client.AddKnownHost("localhost");
            client.StartServerSearch();
            Thread.Sleep(1500);
            client.GetServerList(out string listJSON);
            client.StopServerSearch();
            Assert.Single(JArray.Parse(listJSON));
        }

        [Fact]
        public void ConnectionCheckWritesTheHostsFile()
        {
            var client = StartServerAndConnect();
            Assert.True(client.StartCheckingServerConnection());
            // States above 1 are final: 2 is expected once the server is found, 3 when none
            // answers.
            WaitUntil(() => client.GetServerConnectionState() > 1);
            Assert.Equal(2, client.GetServerConnectionState());
            Assert.Equal("localhost", client.GetCurServerHostName());
            Assert.Equal("10.55.0.1", client.GetCurServerIP());
            Assert.Contains("10.55.0.1 localhost", File.ReadAllText(HostsFile));
        }

        [Fact]
        public void NoServerWithThatIdentity()
        {
            StartServer("admin:secret:Admin");
            var client = new Client();
            client.Init("another-server", "admin", "secret", false);
            Assert.False(client.GetUsers(out _, out string errorMessage));
            Assert.Equal("Не удалось получить адрес сервера", errorMessage);
            client.StartCheckingServerConnection();
            WaitUntil(() => client.GetServerConnectionState() > 1);
            // With no server of that identity, the connection check ends in state 3.
            Assert.Equal(3, client.GetServerConnectionState());
            // Another program holds the client's UDP port: neither the lookup nor the search can listen.
            using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                holder.Bind(new IPEndPoint(IPAddress.Any, 55556));
                Assert.False(client.GetUsers(out _, out errorMessage));
                Assert.Equal("Не удалось получить адрес сервера", errorMessage);
                // Even when it cannot listen, StartServerSearch is expected to report success and
                // not throw.
                Assert.True(client.StartServerSearch());
                client.StopServerSearch();
            }
        }

        [Fact]
        public void FirstUserIsCreatedThenSignsIn()
        {
            // No users are given, so the server starts with none and AddOrCheckUser has to create
            // the first one before the second call signs in with it.
            StartServer();
            var client = Connect();
            Assert.True(client.CheckFirstUserExists(out bool exists, out _));
            Assert.False(exists);
            Assert.True(client.AddOrCheckUser("admin", "secret", out _));
            Assert.True(client.CheckFirstUserExists(out exists, out _));
            Assert.True(exists);
            Assert.True(client.AddOrCheckUser("admin", "secret", out string errorMessage), errorMessage);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            StartServer("admin:secret:Admin");
            var client = Connect("admin", "wrong");
            Assert.False(client.AddOrCheckUser("admin", "wrong", out string errorMessage));
            Assert.Equal("Неверный логин или пароль", errorMessage);
            client.StartExportExaminee("E", "E", "", Folder("E", Bytes(10)), null);
            WaitWhileBusy(client);
            // With refused credentials the export ends in error (5).
            Assert.Equal(5, client.GetState());
            // Starting an import with the same refused credentials still returns true; the test
            // only waits for it to finish and does not check its state.
            Assert.True(client.StartImportExaminee("E", 1, Folder("imported")));
            WaitWhileBusy(client);
        }

        [Fact]
        public void UsersAreListed()
        {
            var client = StartServerAndConnect();
            Assert.True(client.GetUsers(out string listJSON, out _));
            // Ids and names come back in the order the users were given on the server's command
            // line.
            Assert.Equal(new[] { "1 Admin", "2 Doctor" }, JArray.Parse(listJSON).Select(u => u["id"] + " " + u["fio"]));
        }

        [Fact]
        public void ExportStoresTheFiles()
        {
            var client = StartServerAndConnect();
            var big = Bytes(BlockSize * 2 + 100);
            var folder = Folder("E", big, Bytes(10));
            var extra = Path.Combine(_work, "extra.txt");
            File.WriteAllText(extra, "extra");
            // addFilesListJSON is a JSON array of extra file paths; each such file is stored by
            // its name alone, beside the folder's own files.
            Export(client, "E", folder, addFilesListJSON: "[\"" + extra + "\"]");
            Assert.Equal(big, File.ReadAllBytes(Stored("E", "file0")));
            Assert.Equal(Bytes(10), File.ReadAllBytes(Stored("E", "file1")));
            Assert.Equal("extra", File.ReadAllText(Stored("E", "extra.txt")));
            // After a full export the progress is exactly 1.
            Assert.Equal(1f, client.GetProgress());
            // A missing folder, and a file removed while it uploads, end the export in error.
            client.StartExportExaminee("M", "M", "", Path.Combine(_work, "missing"), null);
            WaitWhileBusy(client);
            Assert.Equal(5, client.GetState());
            // 48 blocks make the upload long enough that the file is deleted after progress first
            // rises above 0 and before the upload ends.
            var removed = Folder("R", Bytes(BlockSize * 48));
            client.StartExportExaminee("R", "R", "", removed, null);
            WaitUntil(() => client.GetProgress() > 0);
            File.Delete(Path.Combine(removed, "file0"));
            WaitWhileBusy(client);
            Assert.Equal(5, client.GetState());
        }

        [Fact]
        public void SecondExportUploadsOnlyTheChangedFile()
        {
            var client = StartServerAndConnect();
            var folder = Folder("E", Bytes(BlockSize * 2), Bytes(10));
            Export(client, "E", folder);
            File.WriteAllText(Path.Combine(folder, "file1"), "changed");
            Export(client, "E", folder);
            // "changed" is 7 bytes, and a caption counting 7 b of 7 b shows that only file1 was
            // sent while the unchanged two-block file0 was left out.
            Assert.Equal("Сохранено 7 б из 7 б", client.GetProgressCaption());
            Assert.Equal("changed", File.ReadAllText(Stored("E", "file1")));
        }

        [Fact]
        public void CancelExportDeletesTheExaminee()
        {
            var client = StartServerAndConnect();
            client.StartExportExaminee("E", "E", "", Folder("E", Bytes(BlockSize * 48)), null);
            WaitUntil(() => client.GetProgress() > 0);
            // Cancelling mid-upload is expected to end idle (0) rather than in error, with the
            // examinee gone from the list and its storage folder removed.
            Assert.True(client.CancelExport());
            WaitWhileBusy(client);
            Assert.Equal(0, client.GetState());
            Assert.True(client.GetExamineesCount(new int[0], out int count, out _));
            Assert.Equal(0, count);
            Assert.False(Directory.Exists(Stored("E")));
        }

        [Fact]
        public void ImportDownloadsTheFiles()
        {
            var client = StartServerAndConnect();
            var big = Bytes(BlockSize * 2 + 100);
            var folder = Folder("E", big, Bytes(10));
            // "&" and "#" mean something inside a URL, so this file name and the "R&D" identity
            // check that both survive the trip through query strings.
            File.WriteAllText(Path.Combine(folder, "R&D #1.txt"), "notes");
            Export(client, "R&D", folder);
            var target = Folder("imported");
            // User 1 is admin, who exported the examinee.
            Assert.True(client.StartImportExaminee("R&D", 1, target));
            WaitWhileBusy(client);
            Assert.Equal(0, client.GetState());
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(target, "file0")));
            Assert.Equal(Bytes(10), File.ReadAllBytes(Path.Combine(target, "file1")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(target, "R&D #1.txt")));
            // Importing into a folder that does not exist ends in error.
            client.StartImportExaminee("R&D", 1, Path.Combine(_work, "missing"));
            WaitWhileBusy(client);
            Assert.Equal(5, client.GetState());
            // An unknown identity is still accepted at start, and the failure shows only as state
            // 5.
            Assert.True(client.StartImportExaminee("X", 1, target));
            WaitWhileBusy(client);
            Assert.Equal(5, client.GetState());
        }

        [Fact]
        public void CancelImportStopsTheDownload()
        {
            var client = StartServerAndConnect();
            Export(client, "E", Folder("E", Bytes(BlockSize * 48)));
            var target = Folder("imported");
            client.StartImportExaminee("E", 1, target);
            // The export's progress stands until the import has started: wait for the import's own caption.
            WaitUntil(() => client.GetProgressCaption().StartsWith("Загружено"));
            Assert.True(client.CancelImport());
            WaitWhileBusy(client);
            Assert.Equal(0, client.GetState());
            // file0 must be partly written, at least 1 byte and at most 47 of its 48 blocks, which
            // shows that the download had begun and stopped before the end.
            Assert.InRange(new FileInfo(Path.Combine(target, "file0")).Length, 1, BlockSize * 47);
        }

        [Fact]
        public void OnePageOfExamineesAndTheirCount()
        {
            var client = StartServerAndConnect();
            // Beta is exported before Alpha, so the ascending result below comes from sorting and
            // not from insertion order.
            Export(client, "b", Folder("b"), "Beta");
            Export(client, "a", Folder("a"), "Alpha");
            Assert.True(client.GetExaminees("caption", "asc", 0, 10, new int[0], out string listJSON, out _));
            Assert.Equal(new[] { "Alpha", "Beta" }, Captions(listJSON));
            Assert.True(client.GetExamineesCount(new int[0], out int count, out _));
            Assert.Equal(2, count);
        }

        [Fact]
        public void SortListOrderPagingAndUsers()
        {
            var client = StartServerAndConnect();
            Export(client, "b", Folder("b"), "Beta");
            Export(client, "a", Folder("a"), "Alpha");
            // A second client signed in as doctor (id 2) owns Gamma.
            Export(Connect("doctor", "pass"), "c", Folder("c"), "Gamma");
            client.GetExaminees("caption", "desc", 0, 10, new int[0], out string listJSON, out _);
            Assert.Equal(new[] { "Gamma", "Beta", "Alpha" }, Captions(listJSON));
            // Offset 1 and count 1 over Alpha, Beta, Gamma give Beta alone.
            client.GetExaminees("caption", "asc", 1, 1, new int[0], out listJSON, out _);
            Assert.Equal(new[] { "Beta" }, Captions(listJSON));
            client.GetExaminees("caption", "asc", 0, 10, new[] { 2 }, out listJSON, out _);
            Assert.Equal(new[] { "Gamma" }, Captions(listJSON));
            // An empty user list (as in the earlier calls) means all users; ids 1 and 2 together
            // also count all three, while id 1 alone counts admin's two.
            client.GetExamineesCount(new[] { 1, 2 }, out int count, out _);
            Assert.Equal(3, count);
            client.GetExamineesCount(new[] { 1 }, out count, out _);
            Assert.Equal(2, count);
        }

        [Fact]
        public void SignedInUsersExaminees()
        {
            var client = StartServerAndConnect();
            Export(client, "a", Folder("a"), "Alpha");
            Export(Connect("doctor", "pass"), "c", Folder("c"), "Gamma");
            // Only the examinees of the signed-in user (admin) are returned, not doctor's Gamma.
            Assert.True(client.GetAllUserExaminees(out string listJSON, out _));
            Assert.Equal(new[] { "Alpha" }, Captions(listJSON));
        }

        [Fact]
        public void DeleteExaminee()
        {
            var client = StartServerAndConnect();
            Export(client, "R&D", Folder("E", Bytes(10)));
            Assert.True(client.DeleteExaminee("R&D", out _));
            Assert.False(Directory.Exists(Stored("R&D")));
            // Deleting again fails with the server's not-found message.
            Assert.False(client.DeleteExaminee("R&D", out string errorMessage));
            Assert.Equal("Обследование R&D не найдено", errorMessage);
        }

        [Fact]
        public void FolderContent()
        {
            var client = StartServerAndConnect();
            Export(client, "a", Folder("a"), "Alpha", "A");
            Export(client, "b", Folder("b"), "Beta", "A/B");
            Export(client, "c", Folder("c"), "Gamma", "R&D");
            Assert.True(client.GetFolderContent("A", out string contentJSON, out _));
            var content = JObject.Parse(contentJSON);
            // Folder A lists its subfolder B once and, directly inside it, only Alpha; Beta lives
            // in A/B.
            Assert.Equal(new[] { "B" }, content["folders"].Select(f => (string)f));
            Assert.Equal(new[] { "Alpha" }, Captions(content["examinees"].ToString()));
            // A path containing "&" must reach the server unchanged.
            Assert.True(client.GetFolderContent("R&D", out contentJSON, out _));
            Assert.Equal(new[] { "Gamma" }, Captions(JObject.Parse(contentJSON)["examinees"].ToString()));
        }

        [Fact]
        public void HostIPIsWrittenAndRead()
        {
            // No server is started: reading and writing the hosts file need none.
            var client = new Client();
            // The existing "diana-old" line must not match the name "diana", and it must be kept.
            File.WriteAllText(HostsFile, "10.9.9.9 diana-old\n");
            Assert.False(client.ReadHostIP("diana", out _, out string errorMessage));
            Assert.Equal("Имя хоста не найдено", errorMessage);
            Assert.True(client.WriteHostIP("diana", "10.1.2.3", out _));
            // Writing the same name twice replaces its line instead of adding a second one, as the
            // final file contents show.
            Assert.True(client.WriteHostIP("diana", "10.1.2.4", out _));
            Assert.True(client.ReadHostIP("diana", out string ipAddr, out _));
            Assert.Equal("10.1.2.4", ipAddr);
            Assert.Equal(new[] { "10.9.9.9 diana-old", "10.1.2.4 diana" }, File.ReadAllLines(HostsFile));
        }

        [Fact]
        public void Version()
        {
            Assert.True(new Client().GetVersion(out string version));
            // The version reported is the client assembly's own version.
            Assert.Equal(typeof(Client).Assembly.GetName().Version.ToString(), version);
        }
    }
}
