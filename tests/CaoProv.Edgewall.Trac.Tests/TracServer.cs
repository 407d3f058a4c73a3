/*
 * Gives the tests one running Trac server per test class. The constructor blocks until the server
 * reports its address, and Dispose stops the process and deletes the environment directory it
 * wrote.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CaoProv.Edgewall.Trac.Tests
{
    // Runs stubs/trac/tracd.py on a free port of 127.0.0.1, with a temporary ENVDIR and one user.
    public class TracServer : IDisposable
    {
        readonly Process m_process;

        public TracServer()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output directory until it reaches the folder that holds the
            // stub server script.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "trac", "tracd.py")))
                dir = dir.Parent;
            EnvDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var script = Path.Combine(dir.FullName, "stubs", "trac", "tracd.py");
            m_process = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" --port 0 --user robot:secret \"{1}\"", script, EnvDir))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the server prints its first line, which becomes the base URL that the
            // tests extend with endpoint paths.
            Url = m_process.StandardOutput.ReadLine();
        }

        public string Url { get; private set; }
        public string EnvDir { get; private set; }

        public void Dispose()
        {
            m_process.Kill();
            Directory.Delete(EnvDir, true);
        }
    }
}
