using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NFCService.Tests
{
    /// <summary>The built service run as its consumer runs it: commands on stdin, JSON lines on stdout.</summary>
    internal sealed class ServiceProcess : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly Process _process;
        private readonly BlockingCollection<JObject> _messages = new();
        private readonly StringBuilder _stderr = new();

        public ServiceProcess(string? socketPath = null)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NFCService.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (socketPath != null)
                info.Environment["PCSCLITE_CSOCK_NAME"] = socketPath;
            _process = Process.Start(info)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _messages.Add(JObject.Parse(e.Data)); };
            _process.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public Process Process => _process;

        public string Stderr
        {
            get { lock (_stderr) return _stderr.ToString(); }
        }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>The next message on stdout, of any type.</summary>
        public JObject Next()
        {
            Assert.True(_messages.TryTake(out var message, Timeout), "no message on stdout");
            return message!;
        }

        /// <summary>The next message of the given type, skipping others.</summary>
        public JObject Next(string type)
        {
            while (true)
            {
                var message = Next();
                if ((string?)message["type"] == type)
                    return message;
            }
        }

        /// <summary>Sends a command and returns the data of the reply of the given type.</summary>
        public JToken Ask(string command, string type)
        {
            Send(command);
            return Next(type)["data"]!;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill(true);
            _process.WaitForExit();
        }
    }

    /// <summary>stubs/virtual_tag.py laid on a virtual reader while it runs.</summary>
    internal sealed class VirtualTag : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        private readonly Process _process;

        public VirtualTag(string image)
        {
            _process = Process.Start("python3", new[] { Path.Combine(Stubs, "virtual_tag.py"), image });
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "virtual_tag.py")))
                dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            // pcscd polls vpcd's readers every 400 ms; the next test's service must not find the tag.
            Thread.Sleep(1000);
        }
    }
}
