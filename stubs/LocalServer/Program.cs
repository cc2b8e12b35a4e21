// Stand-in for the program's servers, started on its own: `mono LocalServer.exe PORT [FOLDER]`
// listens on 127.0.0.1:PORT; the audio files in FOLDER become the accompaniments it serves. Point
// the program at it with DALROREN_SERVER=http://127.0.0.1:PORT.
using System;
using System.IO;

namespace LocalServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: LocalServer PORT [ACCOMPANIMENT_FOLDER]");
                return 2;
            }
            using (var server = new StandInServer())
            {
                if (args.Length > 1)
                {
                    foreach (string file in Directory.GetFiles(args[1]))
                    {
                        server.AddAccompaniment(Path.GetFileNameWithoutExtension(file), Path.GetExtension(file).TrimStart('.'), File.ReadAllBytes(file));
                    }
                }
                server.Start(port);
                Console.WriteLine("listening on " + server.Address + "; Enter stops");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
