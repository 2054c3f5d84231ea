using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TpdHostAgent.Tests
{
    /// <summary>
    /// A copy of the program's folder, with a registry and the stand-in's state of its own, where
    /// the CLI runs under mono as a user would run it.
    /// </summary>
    public class Cli : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tpdtest-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The stand-in's device list, when not the one in stubs/, and its state folder.
        /// </summary>
        public string Devices;
        public string State;

        public Cli()
        {
            Directory.CreateDirectory(Folder);
            State = Path.Combine(Folder, "state");
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(built, "TpdHost*").Concat(Directory.GetFiles(built, "*.so")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        }

        public string LogText
        {
            get { return string.Concat(Directory.GetFiles(Path.Combine(Folder, "log")).Select(File.ReadAllText)); }
        }

        public string Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(Folder, "TpdHostAgent.exe") + " " + string.Join(" ", args));
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables["TPD_STUB_STATE"] = State;
            if (Devices != null) start.EnvironmentVariables["TPD_STUB_DEVICES"] = Devices;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Waits up to a minute for the condition.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 120 && !condition(); i++)
                Thread.Sleep(500);
        }

        public void WaitForLog(string text)
        {
            WaitFor(() => Directory.Exists(Path.Combine(Folder, "log")) && LogText.Contains(text));
            Assert.Contains(text, LogText);
        }

        public void Dispose()
        {
            if (File.Exists(Path.Combine(Folder, "TpdHostAgent.lock"))) Run("stop");
            Directory.Delete(Folder, true);
        }
    }
}
