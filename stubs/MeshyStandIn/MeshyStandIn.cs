// Stand-in for Meshy's text-to-3D API (api.meshy.ai): the process's HTTPS proxy, answering as Meshy with a CA of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MeshyStandIn
{
    /// <summary>Keeps text-to-3D tasks, finishes each about 2 s after it was given and serves a placeholder box GLB for it.</summary>
    public sealed class MeshyServer : IDisposable
    {
        public const string Api = "/openapi/v2/text-to-3d", ModelHost = "assets.meshy.ai";
        public readonly X509Certificate2 Authority;
        public readonly Uri Proxy;
        readonly TcpListener listener;
        readonly ConcurrentDictionary<string, X509Certificate2> leaves = new ConcurrentDictionary<string, X509Certificate2>();
        readonly ConcurrentDictionary<string, DateTime> tasks = new ConcurrentDictionary<string, DateTime>();
        readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();

        public MeshyServer(int port)
        {
            var request = new CertificateRequest("CN=Meshy Stand-in CA", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            Authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
            Proxy = new Uri("http://127.0.0.1:" + port);
            _ = Accept();
        }

        public void Dispose() { listener.Stop(); foreach (var client in clients.Keys) client.Dispose(); }

        X509Certificate2 Leaf(string host)
        {
            return leaves.GetOrAdd(host, h =>
            {
                var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var request = new CertificateRequest("CN=" + h, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder(); names.AddDnsName(h);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Authority, true, false));
                using (var cert = request.Create(Authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7), Guid.NewGuid().ToByteArray()))
                    return cert.CopyWithPrivateKey(key);
            });
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            clients[client] = true;
            using (client)
                try
                {
                    Stream stream = client.GetStream();
                    var head = await ReadHead(stream);
                    if (head != null && head.StartsWith("CONNECT ", StringComparison.Ordinal))
                    {
                        await Send(stream, "HTTP/1.1 200 Connection Established\r\n\r\n", new byte[0]);
                        var tls = new SslStream(stream);
                        // Every CONNECT target, whatever its host, gets a certificate for that
                        // host signed by Authority and is answered by Route; nothing is forwarded,
                        // unlike a real HTTPS proxy, which tunnels to the named host.
                        await tls.AuthenticateAsServerAsync(Leaf(head.Split(' ')[1].Split(':')[0]));
                        stream = tls; head = await ReadHead(stream);
                    }
                    while (head != null) { await Answer(stream, head); head = await ReadHead(stream); }
                }
                catch (Exception) { }
                finally { clients.TryRemove(client, out _); }
        }

        static async Task<string> ReadHead(Stream stream)
        {
            var head = new StringBuilder(); var one = new byte[1];
            while (head.Length < 4 || head[head.Length - 1] != '\n' || head[head.Length - 3] != '\n')
            {
                if (head.Length > 65536 || await stream.ReadAsync(one, 0, 1) == 0) return null;
                head.Append((char)one[0]);
            }
            return head.ToString();
        }

        static async Task Send(Stream stream, string head, byte[] body)
        {
            var bytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(bytes, 0, bytes.Length); await stream.WriteAsync(body, 0, body.Length); await stream.FlushAsync();
        }

        async Task Answer(Stream stream, string head)
        {
            var lines = head.Split("\r\n"); var request = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1).Where(l => l.Contains(':'))) headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
            string length; var body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            await stream.ReadExactlyAsync(body, 0, body.Length);
            var path = request[1].StartsWith("http", StringComparison.Ordinal) ? new Uri(request[1]).AbsolutePath : request[1].Split('?')[0];
            string auth; headers.TryGetValue("Authorization", out auth);
            int code; var reply = Route(request[0], path, auth, body, out code);
            var type = reply is byte[] ? "model/gltf-binary" : "application/json";
            var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)reply).ToJsonString());
            await Send(stream, "HTTP/1.1 " + code + " " + new System.Net.Http.HttpResponseMessage((HttpStatusCode)code).ReasonPhrase + "\r\nContent-Type: " + type + "\r\nContent-Length: " + bytes.Length + "\r\n\r\n", bytes);
        }

        object Route(string method, string path, string auth, byte[] body, out int code)
        {
            DateTime started; code = 200;
            if (method == "GET" && path.EndsWith(".glb", StringComparison.Ordinal))
            {
                var id = path.Substring(1, path.Length - 5);
                if (tasks.TryGetValue(id, out started) && Progress(started) == 100) return Box(id);
                return Error(404, "Model not found", out code);
            }
            if (!path.StartsWith(Api, StringComparison.Ordinal)) return Error(404, "Not found", out code);
            // Any bearer token with at least one non-space character after the prefix passes, e.g.
            // "Bearer x" (8 characters), whereas Meshy accepts only keys it issued.
            if (auth == null || !auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Trim().Length < 8) return Error(401, "Invalid API key", out code);
            if (method == "POST" && path == Api)
            {
                JsonNode json = null;
                try { json = JsonNode.Parse(body); } catch (Exception) { }
                var mode = (string)json?["mode"]; var preview = mode == "refine" ? (string)json["preview_task_id"] ?? "" : null;
                if (mode == "preview" && string.IsNullOrWhiteSpace((string)json["prompt"])) return Error(400, "prompt is required", out code);
                if (mode != "preview" && mode != "refine") return Error(400, "mode must be preview or refine", out code);
                if (preview != null && !(tasks.TryGetValue(preview, out started) && Progress(started) == 100)) return Error(400, "preview_task_id must name a succeeded preview task", out code);
                var id = Guid.NewGuid().ToString(); tasks[id] = DateTime.UtcNow;
                return new JsonObject { ["result"] = id };
            }
            if (method == "GET" && path.StartsWith(Api + "/", StringComparison.Ordinal))
            {
                var id = path.Substring(Api.Length + 1);
                if (!tasks.TryGetValue(id, out started)) return Error(404, "Task not found", out code);
                var progress = Progress(started);
                // Tasks here never fail, so status is never FAILED and task_error is always empty,
                // and model_urls lists only glb, whereas Meshy's tasks can fail and also list
                // other formats such as fbx and obj.
                var task = new JsonObject { ["id"] = id, ["status"] = progress == 100 ? "SUCCEEDED" : progress == 0 ? "PENDING" : "IN_PROGRESS", ["progress"] = progress, ["task_error"] = new JsonObject { ["message"] = "" } };
                if (progress == 100) task["model_urls"] = new JsonObject { ["glb"] = "https://" + ModelHost + "/" + id + ".glb" };
                return task;
            }
            return Error(404, "Not found", out code);
        }

        static JsonObject Error(int status, string message, out int code) { code = status; return new JsonObject { ["message"] = message }; }

        /// <summary>PENDING for the first 0.25 s, then 1 % every 17 ms: SUCCEEDED after about 2 s.</summary>
        static int Progress(DateTime started) { return (int)Math.Clamp(((DateTime.UtcNow - started).TotalMilliseconds - 250) / 17, 0, 100); }

        /// <summary>A GLB 2.0 with its buffer embedded: one node named after the task holding a 1 m box standing on y = 0.</summary>
        public static byte[] Box(string name)
        {
            var bin = new MemoryStream(); var writer = new BinaryWriter(bin);
            for (var i = 0; i < 8; i++) { writer.Write((i & 1) == 0 ? -.5f : .5f); writer.Write((float)(i >> 1 & 1)); writer.Write((i & 4) == 0 ? -.5f : .5f); }
            foreach (var index in new ushort[] { 1, 3, 7, 1, 7, 5, 0, 6, 2, 0, 4, 6, 2, 6, 7, 2, 7, 3, 0, 5, 4, 0, 1, 5, 4, 5, 7, 4, 7, 6, 0, 3, 1, 0, 2, 3 }) writer.Write(index);
            var json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"Meshy stand-in\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":" + JsonValue.Create(name).ToJsonString() + ",\"mesh\":0}]," +
                "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],\"buffers\":[{\"byteLength\":168}]," +
                "\"bufferViews\":[{\"buffer\":0,\"byteLength\":96,\"target\":34962},{\"buffer\":0,\"byteOffset\":96,\"byteLength\":72,\"target\":34963}]," +
                "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":8,\"type\":\"VEC3\",\"min\":[-0.5,0,-0.5],\"max\":[0.5,1,0.5]},{\"bufferView\":1,\"componentType\":5123,\"count\":36,\"type\":\"SCALAR\"}]}";
            var text = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4)); // ASCII-safe: names are task ids
            var glb = new MemoryStream(); var output = new BinaryWriter(glb);
            output.Write(0x46546C67); output.Write(2); output.Write(12 + 8 + text.Length + 8 + (int)bin.Length);
            output.Write(text.Length); output.Write(0x4E4F534A); output.Write(text);
            output.Write((int)bin.Length); output.Write(0x004E4942); output.Write(bin.ToArray());
            return glb.ToArray();
        }
    }

    public static class Program
    {
        /// <summary>MeshyStandIn [--port 18120] [--ca FILE]: runs until stopped; the CA it made is written to FILE (PEM).</summary>
        public static void Main(string[] args)
        {
            Func<string, string, string> arg = (name, fallback) => { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; };
            var ca = Path.GetFullPath(arg("--ca", Path.Combine(Path.GetTempPath(), "meshy-standin-ca.pem")));
            using (var server = new MeshyServer(int.Parse(arg("--port", "18120"))))
            {
                File.WriteAllText(ca, server.Authority.ExportCertificatePem());
                Console.WriteLine("Meshy stand-in ready. Start the Studio with HTTPS_PROXY=" + server.Proxy.ToString().TrimEnd('/') + " SSL_CERT_FILE=" + ca);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
