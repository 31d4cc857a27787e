// Console stand-in for the CAD host program's command line: the start, reading command lines from a script file or standard input.
using System;
using System.IO;
using System.Linq;

namespace CadConsole
{
    public static class Program
    {
        /// <summary>Arguments: [--plugins folder] [script]. The plug-in folder is also read from CADCONSOLE_PLUGINS; by default the program's own folder.</summary>
        public static int Main(string[] args)
        {
            int p = Array.IndexOf(args, "--plugins");
            var folder = p >= 0 && p + 1 < args.Length ? args[p + 1] : Environment.GetEnvironmentVariable("CADCONSOLE_PLUGINS") ?? AppContext.BaseDirectory;
            var script = args.Where((a, i) => i != p && i != p + 1 || p < 0).FirstOrDefault();
            using var reader = script == null ? Console.In : new StreamReader(script);
            var host = new Host { Input = reader.ReadLine, Echo = script != null || Console.IsInputRedirected };
            host.LoadPlugins(folder);
            host.NewDrawing();
            while (true)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();
                Console.Write("Command: ");
                var line = reader.ReadLine();
                if (line == null) break;
                if (host.Echo) Console.WriteLine(line);
                if (!host.Execute(line)) break;
            }
            return 0;
        }
    }
}
