/*
 * Tests PluginOta against a local HTTP server that serves a JSON manifest and a fake DLL. Check
 * compares the published version with the running one and resolves the DLL URL against the
 * manifest URL. DownloadAndStage must verify the SHA-256 before creating the update folder, and
 * only then write the DLL and an update script. ManifestUrl is static, so each test sets it before
 * calling.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace VectorM5Homing.Tests
{
    public class OtaTests
    {
        /// <summary>Serveur de mise à jour local : manifeste + DLL sur 127.0.0.1.</summary>
        private sealed class UpdateServer : IDisposable
        {
            /// <summary>
            /// Listens on loopback only, on a port found by FreePort.
            /// </summary>
            private readonly HttpListener _http = new HttpListener();
            public readonly string Url;
            public string Manifest;
            public readonly byte[] Dll = Encoding.ASCII.GetBytes("MZ nouvelle version du plugin");

            public UpdateServer()
            {
                Url = $"http://127.0.0.1:{FreePort()}/";
                _http.Prefixes.Add(Url);
                _http.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = _http.GetContext();
                            // Any path ending in .dll gets the DLL bytes and every other path gets
                            // the current manifest text, so Publish can change the reply between
                            // calls.
                            byte[] body = ctx.Request.Url.AbsolutePath.EndsWith(".dll") ? Dll : Encoding.UTF8.GetBytes(Manifest);
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// The SHA-256 of the served bytes as uppercase hex, which is what Convert.ToHexString
            /// produces.
            /// </summary>
            public string Sha => Convert.ToHexString(SHA256.HashData(Dll));

            public void Publish(string version, string sha = null) =>
                Manifest = $"{{\"version\":\"{version}\",\"dllUrl\":\"VectorM5Homing.dll\",\"sha256\":\"{sha ?? Sha}\",\"notes\":\"Rampe plus douce\"}}";

            public void Dispose() => _http.Close();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is released again so the
            // HTTP listener can take it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void Check_ComparesThePublishedVersion_AndReportsErrors()
        {
            using var server = new UpdateServer();
            PluginOta.ManifestUrl = server.Url + "manifest.json";
            Assert.Equal("1.0.0", PluginOta.DisplayVersion);

            // The published 1.2.0 is newer than the running 1.0.0, so it is offered, with the DLL
            // URL built from the manifest's relative dllUrl.
            server.Publish("1.2.0");
            var info = PluginOta.Check();
            Assert.True(info.Available);
            Assert.Equal("1.2.0", info.LatestVersion);
            Assert.Equal("Rampe plus douce", info.Notes);
            Assert.Equal(server.Url + "VectorM5Homing.dll", info.DllUrl);

            server.Publish("1.0.0");
            info = PluginOta.Check();
            Assert.False(info.Available);
            Assert.False(PluginOta.IsDevBuild);

            // A published version older than the running one is not offered, and the running build
            // is then reported as a dev build.
            server.Publish("0.9.5");
            Assert.False(PluginOta.Check().Available);
            Assert.True(PluginOta.IsDevBuild);

            // Nothing listens on a fresh free port, so Check reports an error instead of throwing.
            PluginOta.ManifestUrl = $"http://127.0.0.1:{FreePort()}/manifest.json";
            info = PluginOta.Check();
            Assert.False(info.Available);
            Assert.NotNull(info.Error);
        }

        [Fact]
        public void DownloadAndStage_ChecksTheHash_ThenWritesDllAndScript()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("vtrax").FullName);
            using var server = new UpdateServer();
            PluginOta.ManifestUrl = server.Url + "manifest.json";

            // A digest that does not match the served bytes must stop staging before the update
            // folder exists.
            server.Publish("1.2.0", sha: new string('0', 64));
            var bad = PluginOta.Check();
            Assert.Throws<InvalidDataException>(() => PluginOta.DownloadAndStage(bad));
            Assert.False(Directory.Exists(PluginOta.UpdateFolder));

            server.Publish("1.2.0");
            string script = PluginOta.DownloadAndStage(PluginOta.Check());
            Assert.Equal(server.Dll, File.ReadAllBytes(Path.Combine(PluginOta.UpdateFolder, "VectorM5Homing.dll")));
            string text = File.ReadAllText(script);
            // The script must copy the staged DLL over the loaded assembly's own file and contain
            // a :wait label.
            Assert.Contains("copy /Y \"" + Path.Combine(PluginOta.UpdateFolder, "VectorM5Homing.dll") + "\" \"" + typeof(PluginOta).Assembly.Location + "\"", text);
            Assert.Contains(":wait", text);
        }
    }
}
