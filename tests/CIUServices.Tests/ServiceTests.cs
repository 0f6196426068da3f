using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CIUServices.Tests
{
    /// <summary>
    /// Runs the built CIUServices.exe under mono-service in a temporary folder laid out by
    /// stubs/lay-out-platform, as the README's start does.
    /// </summary>
    public sealed class ServiceTests : IDisposable
    {
        private const string LogPrefix = @"C:\E7770\Platform\Services\";
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        private static readonly string[] Servers = { "tftpd32.x86.exe", "Keysight.DNSServer.exe", "SlimFTPd.exe", "portmap.exe", "unfsd.exe" };
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private string Folder => Path.Combine(dir, "C:/E7770/Platform/Services");
        private string LockFile => Path.Combine(dir, "service.lock");

        [Fact]
        public void StartLaunchesTheFiveServersInOrderFromThePlatformFolder()
        {
            var log = Start();

            Assert.Equal(Servers.Select(s => $"Started {LogPrefix}{s} - "), log.Select(l => Regex.Replace(l, @"\d+$", "")));
            Assert.All(Pids(log), pid => Assert.True(Running(pid)));
            var args = new[] { "", "", "", "-F", "-s -d -e UNFS3.export -v UNFS3.vmap" };
            // Each stand-in writes its started.log line only after the service has read its output off the full pipe.
            Assert.Equal(Servers.Select((s, i) => $"{s} {args[i]} {Folder}").Order(), ReadLines("started.log", Servers.Length).Order());
        }

        [Fact]
        public void StopTerminatesEveryStartedServer()
        {
            var pids = Pids(Start());

            Stop();

            Assert.Equal(pids.Select(pid => $"Terminating PID: {pid}"), ReadLines("Services.log", pids.Length));
            Assert.All(pids, pid => Assert.True(Within(() => !Running(pid))));
        }

        [Fact]
        public void StopLogsAServerThatHasAlreadyEndedAndTerminatesTheOthers()
        {
            var pids = Pids(Start());
            Process.GetProcessById(pids[1]).Kill();
            Assert.True(Within(() => !Running(pids[1])));

            Stop();

            var log = ReadLines("Services.log", pids.Length + 1);
            Assert.StartsWith("Exception terminating process ", log[2]);
            Assert.Equal(pids.Select(pid => $"Terminating PID: {pid}"), log.Where(l => l.StartsWith("Terminating")));
            Assert.All(pids, pid => Assert.True(Within(() => !Running(pid))));
        }

        [Fact]
        public void AServerThatFailsToStartIsLoggedAndTheOthersStillStart()
        {
            var log = Start("SlimFTPd.exe");

            Assert.StartsWith($"Exception starting {LogPrefix}SlimFTPd.exe - ", log[2]);
            Assert.All(log.Where((_, i) => i != 2), l => Assert.StartsWith("Started ", l));
            Assert.All(Pids(log), pid => Assert.True(Running(pid)));
        }

        public void Dispose()
        {
            if (File.Exists(LockFile))
            {
                Stop();
            }
            Directory.Delete(dir, true);
        }

        /// <summary>Lays out the platform folder, less the server named missing, starts the service and returns its log.</summary>
        private string[] Start(string missing = null)
        {
            Run(Path.Combine(Root, "stubs/lay-out-platform"), dir);
            if (missing != null)
            {
                File.Delete(Path.Combine(Folder, missing));
            }
            Run("mono-service", $"-d:{dir}", $"-l:{LockFile}", Path.Combine(Root, "src/CIUServices/bin/Debug/net48/CIUServices.exe"));
            return ReadLines("Services.log", Servers.Length);
        }

        private void Stop()
        {
            var pid = int.Parse(File.ReadAllText(LockFile).Trim());
            // mono-service catches SIGTERM (bit 14 of SigCgt) once the service has started; one sent
            // sooner ends it without OnStop.
            Assert.True(Within(() => (Convert.ToUInt64(File.ReadLines($"/proc/{pid}/status").First(l => l.StartsWith("SigCgt:"))[7..].Trim(), 16) & 1UL << 14) != 0));
            Run("kill", pid.ToString());
            Assert.True(Within(() => !Running(pid)));
        }

        /// <summary>Reads a file in the platform folder once it has count lines: the service and the stand-ins write it as the test goes on.</summary>
        private string[] ReadLines(string name, int count)
        {
            var path = Path.Combine(Folder, name);
            Assert.True(Within(() => File.Exists(path) && File.ReadAllLines(path).Length >= count));
            return File.ReadAllLines(path);
        }

        private static int[] Pids(string[] log) =>
            log.Select(l => Regex.Match(l, @"^Started .* - (\d+)$")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>A killed child that nothing reaps stays a zombie (state Z): it has ended all the same.</summary>
        private static bool Running(int pid)
        {
            try
            {
                return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static bool Within(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private static void Run(string file, params string[] args)
        {
            using var process = Process.Start(file, args);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
