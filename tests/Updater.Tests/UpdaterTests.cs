using BravaDex.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace BravaDex.Updater.Tests
{
    /// <summary>
    /// Runs the built updater as a process in a program folder of its own, with the service-control
    /// stand-in's services/BravaDex and the API stand-in on a free port of 127.0.0.1.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The test assembly's AssemblyMetadata attribute names the folder of the built updater,
        /// and every file at the top of that folder is copied into each test's folder.
        /// </summary>
        private static readonly string UpdaterDir = typeof(UpdaterTests).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>().Value;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test works in its own temporary
        /// folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("BravaDex").FullName;

        public UpdaterTests()
        {
            foreach (var file in Directory.GetFiles(UpdaterDir))
            {
                File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
            }
            Write("services/BravaDex", "Running");
            Write("Welnevia.exe", "old exe");
            Write("Welnevia.dll", "old dll");
            Write("Update/Welnevia.exe", "new exe");
            Write("Update/Welnevia.dll", "new dll");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void UpdateSwapsFilesMovesInNewOnesAndReportsTheUser()
        {
            // The helper exists only in Update, so it has to be moved in without any old file to
            // swap.
            Write("Update/WelneviaHelper.dll", "new helper");

            var api = Run("k3y");

            Assert.Equal("new exe", Read("Welnevia.exe"));
            Assert.Equal("new dll", Read("Welnevia.dll"));
            Assert.Equal("new helper", Read("WelneviaHelper.dll"));
            // Users.txt maps k3y to alice, so "updated alice" shows that the updater looked up its
            // key and reported that user.
            Assert.Empty(Directory.GetFiles(Path.Combine(_dir, Constants.UPDATE_SUBDIR), Constants.WELNEVIA_EXE_FILES_MASK));
            Assert.Empty(Directory.GetFiles(_dir, "*" + Constants.BACKUP_NAME_POSTFIX));
            Assert.Contains("updated alice", api);
        }

        [Fact]
        public void LoneProgramFileIsSwapped()
        {
            // With both dll files deleted, only the exe pair is left to swap.
            File.Delete(Path.Combine(_dir, "Welnevia.dll"));
            File.Delete(Path.Combine(_dir, "Update/Welnevia.dll"));

            var api = Run("k3y");

            Assert.Equal("new exe", Read("Welnevia.exe"));
            Assert.Contains("updated alice", api);
        }

        [Fact]
        public void ApiGoneAfterTheSwapStillEndsWithTheServiceRunning()
        {
            // The folder holds the helper back until the API stand-in is stopped.
            Write("Update/WelneviaHelper.dll", "new helper");
            // A directory under the helper's name keeps the helper from being moved in.
            var blocker = Path.Combine(_dir, "WelneviaHelper.dll");
            Directory.CreateDirectory(blocker);

            Run("k3y", api =>
            {
                // The exe backup shows the swap has begun; from then on, killing the API and
                // removing the blocker makes the updater finish without an API.
                if (Directory.Exists(blocker) && File.Exists(Path.Combine(_dir, "Welnevia.exe" + Constants.BACKUP_NAME_POSTFIX)))
                {
                    api.Kill();
                    api.WaitForExit();
                    Directory.Delete(blocker);
                }
            });

            Assert.Equal("new exe", Read("Welnevia.exe"));
            Assert.Equal("new helper", Read("WelneviaHelper.dll"));
        }

        [Fact]
        public void FileThatCannotBeMovedInRestoresTheBackups()
        {
            Write("Update/WelneviaHelper.dll", "new helper");
            // This blocker is never removed, so the move-in fails and the old files must come
            // back.
            Directory.CreateDirectory(Path.Combine(_dir, "WelneviaHelper.dll"));

            var api = Run("k3y");

            Assert.Equal("old exe", Read("Welnevia.exe"));
            Assert.Equal("old dll", Read("Welnevia.dll"));
            Assert.Empty(Directory.GetFiles(_dir, "*" + Constants.BACKUP_NAME_POSTFIX));
            Assert.DoesNotContain("updated", api);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("unknown")]
        public void NoUserLeavesTheFilesAsTheyWere(string key)
        {
            var api = Run(key);

            Assert.Equal("old exe", Read("Welnevia.exe"));
            Assert.Equal("new exe", Read("Update/Welnevia.exe"));
            Assert.DoesNotContain("updated", api);
        }

        private void Write(string name, string text)
        {
            // Creates parent folders first, so names such as "Update/Welnevia.exe" and
            // "services/BravaDex" can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, name)));
            File.WriteAllText(Path.Combine(_dir, name), text);
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(_dir, name));
        }

        /// <summary>
        /// Points the updater's .dll.config at a new API stand-in, runs the updater within a time
        /// limit, checks that the service was stopped while it worked and is running after it, and
        /// returns what the API stand-in printed. whileRunning is called with the API stand-in at
        /// each poll of the updater.
        /// </summary>
        private string Run(string key, Action<Process> whileRunning = null)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var address = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/api/";
            port.Stop();
            Write("users.txt", "k3y alice\n");
            if (key != null)
            {
                Write("key.txt", key);
            }
            var config = Path.Combine(_dir, "BravaDex.Updater.dll.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://localhost:5080/api/", address));

            var api = Start(Path.Combine(AppContext.BaseDirectory, "ApiServer.dll"), address, Path.Combine(_dir, "users.txt"));
            try
            {
                Assert.StartsWith("listening", api.StandardOutput.ReadLine());
                var updater = Start(Path.Combine(_dir, "BravaDex.Updater.dll"));
                var watch = Stopwatch.StartNew();
                var sawStopped = false;
                while (!updater.HasExited)
                {
                    if (watch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        updater.Kill();
                        Assert.Fail("The updater did not end within its time limit.");
                    }
                    // Polls every 10 ms and records whether the service's status file read Stopped
                    // at any of those polls.
                    sawStopped |= Read("services/BravaDex") == "Stopped";
                    whileRunning?.Invoke(api);
                    Thread.Sleep(10);
                }
                Assert.True(sawStopped);
                Assert.Equal("Running", Read("services/BravaDex"));
            }
            finally
            {
                api.Kill();
            }
            return api.StandardOutput.ReadToEnd();
        }

        private static Process Start(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(dll);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }
    }
}
