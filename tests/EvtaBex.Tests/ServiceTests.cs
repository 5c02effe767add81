using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EvtaBex;
using Xunit;

// Os testes trocam TMPDIR e XDG_DATA_HOME do processo: rodam um de cada vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaBex.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("evtabex-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private static Process StartSleep(string executable) => Process.Start(executable, "30");

        private string WriteFile(params string[] parts)
        {
            string path = Path.Combine(_dir, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public async Task Ping_MeasuresTheConfiguredHost_AndFallsBackWhenItFails()
        {
            HardwareScanner.PingHost = "127.0.0.1";
            Assert.Matches(@"^\d+ ms$", await HardwareScanner.GetRealPingAsync());

            HardwareScanner.PingHost = "no-such-host.invalid";
            Assert.Equal("--", await HardwareScanner.GetRealPingAsync());
        }

        [Fact]
        public void ClearFortniteShaderCache_DeletesAndCountsCacheFiles()
        {
            string shader = WriteFile("FortniteGame", "Saved", "ShaderCache", "a.bin");
            string d3d = WriteFile("D3DSCache", "sub", "b.bin");
            string kept = WriteFile("FortniteGame", "Saved", "Config", "GameUserSettings.ini");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            try
            {
                Assert.Equal(2, AdvancedOptimizer.ClearFortniteShaderCache());
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
            Assert.False(File.Exists(shader));
            Assert.False(File.Exists(d3d));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void ClearTempFiles_EmptiesTheTempFolder()
        {
            WriteFile("a.tmp");
            WriteFile("sub", "b.tmp");
            string old = Environment.GetEnvironmentVariable("TMPDIR") ?? "";
            Environment.SetEnvironmentVariable("TMPDIR", _dir);
            try
            {
                OptimizerService.ClearTempFiles();
            }
            finally { Environment.SetEnvironmentVariable("TMPDIR", old == "" ? null : old); }
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
        }

        [Fact]
        public void KillProcessSafely_EndsAProcess_RefusesProtectedNames_AndReportsAGoneId()
        {
            using var child = StartSleep("sleep");
            var (refused, refusal) = SystemToolsService.KillProcessSafely(child.Id, "CSRSS");
            Assert.False(refused);
            Assert.Contains("CSRSS", refusal);
            Assert.False(child.HasExited);

            var (killed, _) = SystemToolsService.KillProcessSafely(child.Id, child.ProcessName);
            Assert.True(killed);
            Assert.True(child.WaitForExit(5000));

            var (gone, message) = SystemToolsService.KillProcessSafely(child.Id, "sleep");
            Assert.False(gone);
            Assert.NotEmpty(message);
        }

        [Fact]
        public void ActivateGameModeCloseApps_ClosesTheNamedApps()
        {
            string spotify = Path.Combine(_dir, "spotify");
            File.Copy("/bin/sleep", spotify);
            using var app = StartSleep(spotify);
            using var other = StartSleep("sleep");
            try
            {
                var (killed, _) = SystemToolsService.ActivateGameModeCloseApps();
                Assert.True(app.WaitForExit(5000));
                Assert.Equal(1, killed);
                Assert.False(other.HasExited);
            }
            finally { app.Kill(); other.Kill(); }
        }

        private static async Task<T> WithUpdateDocument<T>(string json, Func<Task<T>> check)
        {
            int port = 18000 + Random.Shared.Next(1000);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });
            SystemToolsService.UpdateUrl = $"http://127.0.0.1:{port}/update.json";
            T result = await check();
            await serve.WaitAsync(TimeSpan.FromSeconds(10));
            return result;
        }

        [Fact]
        public async Task CheckForUpdates_ReturnsOnlyANewerWellFormedDocument()
        {
            var newer = await WithUpdateDocument(
                "{\"version\":\"2.1\",\"notes\":\"Mais FPS\",\"downloadUrl\":\"https://downloads.app.example/app/App_2.1.exe\"}",
                SystemToolsService.CheckForUpdatesAsync);
            Assert.NotNull(newer);
            Assert.Equal("2.1", newer!.version);
            Assert.Equal("Mais FPS", newer.notes);
            Assert.Equal("https://downloads.app.example/app/App_2.1.exe", newer.downloadUrl);

            Assert.Null(await WithUpdateDocument("{\"version\":\"2.0.0.0\",\"downloadUrl\":\"https://x.example/\"}", SystemToolsService.CheckForUpdatesAsync));
            Assert.Null(await WithUpdateDocument("{\"version\":", SystemToolsService.CheckForUpdatesAsync));
        }
    }
}
