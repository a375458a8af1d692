using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PeldeBex.Althing.Tests
{
    /// <summary>
    /// Runs the example host, the same program the README starts, in a config folder of its own:
    /// each run is a fresh game process with the plugin loaded by the host.
    /// </summary>
    internal sealed class HostRun
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "althing-tests", Guid.NewGuid().ToString("N"));

        public HostRun()
        {
            Directory.CreateDirectory(ConfigDir);
        }

        public const string Althing = "com.garletor.peldebex.althing";
        public const string Example = "com.garletor.peldebex.example";
        public const string Lanterns = "com.example.lanterns";

        /// <summary>Writes a config file before the host starts, as a player would.</summary>
        public HostRun WithConfig(string guid, string text)
        {
            File.WriteAllText(ConfigFile(guid), text);
            return this;
        }

        public string ConfigFile(string guid) => Path.Combine(ConfigDir, guid + ".cfg");

        /// <summary>Feeds the commands on standard input and returns every line the host printed.</summary>
        public List<string> RunWithArgs(string args, params string[] commands)
        {
            string host = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                "\"" + host + "\" --config \"" + ConfigDir + "\" " + args)
            {
                RedirectStandardInput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            }
        }

        public List<string> Run(params string[] commands) => RunWithArgs("", commands);

        /// <summary>The drawn texts of each show command, one list a show; an empty list when closed.</summary>
        public static List<List<string>> Shows(List<string> output)
        {
            var shows = new List<List<string>>();
            foreach (string line in output)
            {
                if (line.StartsWith("Window at") || line == "The window is closed.") shows.Add(new List<string>());
                if (line.StartsWith("Window at") || line.StartsWith("  ")) shows[shows.Count - 1].Add(line.Trim());
            }
            return shows;
        }
    }
}
