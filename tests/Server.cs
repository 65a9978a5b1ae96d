using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SignPlanter.Tests
{
    /// <summary>
    /// The stand-in server as its users run it, in a process of its own (the plugin keeps its state
    /// in statics): a fresh folder with the world, the config if given, and BepInEx/plugins/ holding
    /// the built plugin.
    /// </summary>
    internal sealed class Server
    {
        private readonly string folder = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));

        public Server(string world, string config = null)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins")).FullName;
            foreach (string dll in new[] { "SignPlanter.dll", "0Harmony.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));
            File.WriteAllText(Path.Combine(folder, "world.txt"), world);
            if (config == null) return;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "SignPlanter.cfg"), config);
        }

        public string Log { get; private set; }

        public string[] World { get { return File.ReadAllLines(Path.Combine(folder, "world.txt")); } }

        public string SessionId { get { return Log.Split('\n')[0].Replace("Session id: ", "").Trim(); } }

        public string ReadFile(string path) { return File.ReadAllText(Path.Combine(folder, path)); }

        /// <summary>Runs 60 s of game time, the server's default, and returns what it printed.</summary>
        public string Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Stubs.dll"));
            start.ArgumentList.Add("world.txt");
            using (Process process = Process.Start(start))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                Log = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, Log + errors.Result);
            }
            return Log;
        }

        /// <summary>The saved world's line for the object of that prefab at that place, or null.</summary>
        public string Object(string prefabAndPlace)
        {
            return World.SingleOrDefault(l => l.StartsWith(prefabAndPlace + " "));
        }
    }
}
