using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Lanvatix.Studio;
using MeshyStandIn;
using Newtonsoft.Json;
using Xunit;

namespace Lanvatix.Tests
{
    /// Meshy text-to-3D through StudioServices against the Meshy stand-in, reached as the process's HTTPS proxy.
    [Collection("StudioData")]
    public sealed class MeshyTests
    {
        [Fact]
        public async Task MeshyTaskIsCreatedPolledDownloadedAndImported()
        {
            using (new MeshyRun(18120))
            {
                var services = new StudioServices(null) { MeshyKey = "meshy-test-key" };
                await services.CreateMeshy("Crate", "a wooden crate");
                var task = services.Tasks[0];
                await services.PollMeshy(task, true);
                // The first poll right after creation is expected to leave the task unfinished and
                // without an asset.
                Assert.NotEqual("SUCCEEDED", task.status); Assert.Equal("", task.asset);
                for (var i = 0; i < 100 && task.status != "SUCCEEDED"; i++) { await Task.Delay(100); await services.PollMeshy(task, true); }
                Assert.Equal(100, task.progress);
                Assert.True(StudioServices.HasValidAsset(task.asset));
                Assert.Contains(services.Assets, a => a.hash == task.asset && a.provider == "Meshy" && a.taskId == task.id && a.prompt == "a wooden crate");
                // The hash must appear in both persisted files, library.json and meshy-tasks.json,
                // so the import is written to disk and not only kept in memory.
                Assert.Contains(task.asset, File.ReadAllText(Path.Combine(StudioServices.DataPath, "library.json")));
                var saved = JsonConvert.DeserializeObject<List<StudioMeshyTask>>(File.ReadAllText(Path.Combine(StudioServices.DataPath, "meshy-tasks.json")));
                Assert.Contains(saved, t => t.id == task.id && t.status == "SUCCEEDED" && t.asset == task.asset);
                // Passing the finished task's id as the third argument starts a refine task; the
                // test expects it at index 0 of Tasks with an id of its own.
                await services.CreateMeshy("Crate HD", "a wooden crate", task.id);
                Assert.Equal("refine", services.Tasks[0].mode); Assert.NotEqual(task.id, services.Tasks[0].id);
            }
        }

        [Fact]
        public async Task MeshyRefusesMissingKeyAndUnknownTask()
        {
            var services = new StudioServices(null) { MeshyKey = "" };
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => services.CreateMeshy("Crate", "a wooden crate"));
            Assert.Equal("Enter your Meshy API key in Settings.", missing.Message);
            using (new MeshyRun(18121))
            {
                services.MeshyKey = "meshy-test-key";
                var task = new StudioMeshyTask { id = "0190aaaa-0000-7000-8000-000000000000", name = "Ghost" };
                var unknown = await Assert.ThrowsAsync<IOException>(() => services.PollMeshy(task, true));
                Assert.StartsWith("HTTP 404: ", unknown.Message); Assert.Contains("Task not found", unknown.Message);
                Assert.Equal("", task.asset);
            }
        }
    }

    /// Runs the Meshy stand-in for one test: it becomes the HTTPS proxy of this process and its CA is trusted (user root store) until disposed.
    sealed class MeshyRun : IDisposable
    {
        static IWebProxy system;
        /// <summary>
        /// Volatile because Route reads it on whatever thread sends a request, while the test
        /// thread sets and clears it.
        /// </summary>
        static volatile Uri active;
        readonly MeshyServer server;
        readonly X509Certificate2 authority;

        /// Before any test: HOME in a temp folder (StudioServices.DataPath in its Documents, the user's certificate store) and a proxy that routes to a running stand-in,
        /// set before the first request of the process because a handler keeps the proxy it found at its first request.
        [ModuleInitializer]
        internal static void Install()
        {
            var home = Environment.GetEnvironmentVariable("HOME") ?? "";
            // A HOME already under the temp folder is kept; any other is replaced by a fresh temp
            // subfolder, so tests never write Studio data or certificates into a real user's home.
            if (!Path.GetFullPath(home + "/").StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("HOME", home = Directory.CreateTempSubdirectory("lanvatix-tests-home-").FullName);
            Directory.CreateDirectory(Path.Combine(home, "Documents")); // MyDocuments is "" until it exists
            // Saving the old default before replacing it is what lets Route forward ordinary
            // traffic unchanged.
            system = HttpClient.DefaultProxy; HttpClient.DefaultProxy = new Route();
        }

        public MeshyRun(int port)
        {
            server = new MeshyServer(port);
            authority = X509CertificateLoader.LoadCertificate(server.Authority.RawData);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { store.Open(OpenFlags.ReadWrite); store.Add(authority); }
            active = server.Proxy;
        }

        public void Dispose()
        {
            // Cleared first, so new requests fall back to the system proxy before the CA is
            // removed and the server stops.
            active = null;
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { store.Open(OpenFlags.ReadWrite); store.Remove(authority); }
            server.Dispose();
        }

        sealed class Route : IWebProxy
        {
            public ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri destination) { return active ?? system.GetProxy(destination); }
            public bool IsBypassed(Uri host) { return active == null ? system.IsBypassed(host) : host.IsLoopback; }
        }
    }
}
