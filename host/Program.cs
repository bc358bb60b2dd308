using System;
using System.IO;
using System.Linq;

namespace TalronorHost
{
    // dotnet run --project host [-- --server] [--dir <carpeta>]: carga las partes y ejecuta las líneas de la entrada en la consola del juego.
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool dedicated = args.Contains("--server");
            int dirIndex = Array.IndexOf(args, "--dir");
            string dir = dirIndex >= 0 && dirIndex + 1 < args.Length ? args[dirIndex + 1] : Path.Combine(Path.GetTempPath(), "talronor-host");
            GameHost.Start(dir, dedicated);
            System.Console.WriteLine("== TALRONOR host (" + (dedicated ? "servidor dedicado" : "anfitrión") + ") en " + GameHost.Root + "; escribe comandos de consola (help).");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                System.Console.WriteLine("> " + line);
                foreach (string answer in GameHost.Run(line))
                    System.Console.WriteLine(answer);
            }
            return 0;
        }
    }
}
