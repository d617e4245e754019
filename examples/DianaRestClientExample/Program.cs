// The COM host's part and no more: creates Soltenia.DianaRestClient as the host program does,
// exports a folder as an examinee and imports it back into another folder.
// Usage: DianaRestClientExample.exe <server identity> <login> <password> <folder to export> <folder to import into>
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DianaRestClientExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // Needs all five arguments; with fewer, indexing args throws before anything is sent.
            var client = new Soltenia.DianaRestClient();
            client.Init(args[0], args[1], args[2], false);
            Console.WriteLine("AddOrCheckUser: " + client.AddOrCheckUser(args[1], args[2], out string errorMessage) + " " + errorMessage);

            Console.WriteLine("StartCheckingServerConnection: " + client.StartCheckingServerConnection());
            // States below 2 mean the check is still running; 2 (reached) and 3 (not found), as
            // the tests assert, both end the loop, which has no time limit.
            while (client.GetServerConnectionState() < 2)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("connection state " + client.GetServerConnectionState() + ", host " + client.GetCurServerHostName() + ", IP " + client.GetCurServerIP());

            // Trailing separators are trimmed first, or GetFileName returns an empty string:
            // "C:\data\E\" gives "E".
            var name = Path.GetFileName(Path.GetFullPath(args[3]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            Console.WriteLine("StartExportExaminee: " + client.StartExportExaminee(name, name, "Examples", args[3], null));
            Wait(client);
            Console.WriteLine("export state " + client.GetState() + ": " + client.GetProgressCaption());

            // An empty id list counts and lists the examinees of every user, as the tests' counts
            // show.
            var users = new int[0];
            Console.WriteLine("GetExamineesCount: " + client.GetExamineesCount(users, out int count, out errorMessage) + " " + count + " " + errorMessage);
            Console.WriteLine("GetExaminees: " + client.GetExaminees("caption", "asc", 0, 100, users, out string listJSON, out errorMessage) + " " + listJSON + " " + errorMessage);
            // A failed listing leaves listJSON null, and there is nothing to parse.
            if (listJSON == null)
            {
                return;
            }

            // First throws if the exported examinee is not among the first 100 sorted by caption.
            var userId = (int)JArray.Parse(listJSON).First(e => (string)e["identity"] == name)["userId"];
            // Importing into a folder that does not exist ends in the error state, so it is
            // created first.
            Directory.CreateDirectory(args[4]);
            Console.WriteLine("StartImportExaminee: " + client.StartImportExaminee(name, userId, args[4]));
            Wait(client);
            Console.WriteLine("import state " + client.GetState() + ": " + client.GetProgressCaption());
        }

        // The export and the import run in the background, and their state is set once they have started:
        // the host gives them a moment, then polls GetState until it is idle (0) or error (5) again.
        private static void Wait(Soltenia.DianaRestClient client)
        {
            Thread.Sleep(300);
            while (client.GetState() != 0 && client.GetState() != 5)
            {
                Thread.Sleep(100);
            }
        }
    }
}
