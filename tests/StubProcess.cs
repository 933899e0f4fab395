/*
 * Starts a helper program under mono with a given mode and port, and collects each line it writes
 * to standard output. The lines go into a blocking collection that tests take from with a timeout.
 * The constructor returns only after the first line reports that the port is being listened on, so
 * a test can connect at once. Dispose kills the process and waits for it to exit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace LanriVio.Tests
{
    /// <summary>
    /// Runs a stand-in from stubs/ with mono, as the README starts it, and gathers its output lines.
    /// </summary>
    internal sealed class StubProcess : IDisposable
    {
        private readonly Process process;

        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public StubProcess(string mode, int port)
        {
            // The folder comes from the assembly's code base, so the helper program is looked up
            // next to the test assembly.
            string folder = Path.GetDirectoryName(new Uri(typeof(StubProcess).Assembly.CodeBase).LocalPath);
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2}", Path.Combine(folder, "LanriVio.Stubs.exe"), mode, port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            this.process = Process.Start(startInfo);
            this.process.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the output and is not queued.
                if (e.Data != null)
                {
                    this.Lines.Add(e.Data);
                }
            };
            this.process.BeginOutputReadLine();
            Assert.EndsWith("listening on port " + port, TcpSocketTests.Next(this.Lines));
        }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            this.process.Dispose();
        }
    }
}
