// Stand-in for the program's servers, started on its own: `mono LocalServer.exe PORT [FOLDER]`
// listens on 127.0.0.1:PORT; each audio file in FOLDER with its details in FILE.json beside it
// (the fields of the assist details answer) becomes an accompaniment it serves. Point
// the program at it with DALROREN_SERVER=http://127.0.0.1:PORT. With VERSION and INSTALLER after
// FOLDER it offers the installer file as the update package of that version. Enter stops it; with
// no input (in the background, input from /dev/null) it runs until it is killed.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace LocalServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: LocalServer PORT [ACCOMPANIMENT_FOLDER [VERSION INSTALLER]]");
                return 2;
            }
            using (var server = new StandInServer())
            {
                if (args.Length > 1)
                {
                    foreach (string file in Directory.GetFiles(args[1]).Where(f => File.Exists(f + ".json")))
                    {
                        server.AddAccompaniment(Path.GetFileNameWithoutExtension(file), Path.GetExtension(file).TrimStart('.'), File.ReadAllBytes(file), JObject.Parse(File.ReadAllText(file + ".json")));
                    }
                }
                if (args.Length > 3)
                {
                    server.SetUpdate(args[2], File.ReadAllBytes(args[3]));
                }
                server.Start(port);
                Console.WriteLine("listening on " + server.Address + "; Enter stops");
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }
    }
}
