using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MideVioronics.Bootloader.Interface;
using MideVioronics.TinyCLR.Config;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.Config
{
    public class FirmwareStoreTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "fwstore-" + Guid.NewGuid().ToString("N"));

        public FirmwareStoreTests() => Directory.CreateDirectory(Path.Combine(folder, "local", "fw"));

        public void Dispose() => Directory.Delete(folder, true);

        internal static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        internal static string Catalogue(params (string device, string version, string uri, string hash)[] entries) =>
            "<DeviceList>" + string.Concat(entries.GroupBy(e => e.device).Select(d =>
                $"<Device Name=\"{d.Key}\"><FirmwareList>" +
                string.Concat(d.Select(e => $"<Firmware Version=\"{e.version}\" Released=\"2026-01-02\" Uri=\"{e.uri}\" Hash=\"{e.hash}\" />")) +
                "</FirmwareList></Device>")) + "</DeviceList>";

        string Settings(string sources)
        {
            var path = Path.Combine(folder, FirmwareStore.SettingsName);
            File.WriteAllText(path, "<FirmwareSources>" + sources + "</FirmwareSources>");
            return path;
        }

        [Fact]
        public async Task LocalSourceWithUnsetTypeGivesTheNewestFirmware()
        {
            byte[] v1 = { 1 }, v2 = { 2, 2 }, other = { 3 };
            File.WriteAllBytes(Path.Combine(folder, "local", "fw", "v1.ghi"), v1);
            File.WriteAllBytes(Path.Combine(folder, "local", "fw", "v2.ghi"), v2);
            File.WriteAllBytes(Path.Combine(folder, "local", "fw", "other.bin"), other);
            File.WriteAllText(Path.Combine(folder, "local", FirmwareSource.CatalogueName), Catalogue(
                ("SC20260", "1.0.0.0", "fw/v1.ghi", Sha256(v1)),
                ("SC20260", "2.0.0.0", "fw/v2.ghi", Sha256(v2)),
                ("SC13048", "1.0.0.0", "fw/other.bin", Sha256(v1))));

            // A relative location is read beside the settings file.
            var store = new FirmwareStore(Settings("<FirmwareSource Location=\"local\" />"));

            var latest = await store.FindLatestAsync("SC20260");
            Assert.Equal(v2, latest.Data);
            Assert.Equal(UploadFormat.GbiImage, latest.Format);
            Assert.True(latest.VerifyHash());

            Assert.Equal(v2, (await store.FindNewerAsync("SC20260", new Version(1, 5))).Data);
            Assert.Null(await store.FindNewerAsync("SC20260", new Version(2, 0, 0, 0)));
            Assert.Null(await store.FindLatestAsync("SC20100"));

            var corrupt = await store.FindLatestAsync("SC13048");
            Assert.Equal(UploadFormat.BinaryImage, corrupt.Format);
            Assert.False(corrupt.VerifyHash());
        }

        [Fact]
        public async Task HigherPriorityNetworkSourceIsAskedFirst()
        {
            byte[] local = { 1 }, remote = { 9, 9 };
            File.WriteAllBytes(Path.Combine(folder, "local", "fw", "v3.ghi"), local);
            File.WriteAllText(Path.Combine(folder, "local", FirmwareSource.CatalogueName),
                Catalogue(("SC20260", "3.0.0.0", "fw/v3.ghi", Sha256(local))));

            using (var server = new FileServer(new Dictionary<string, byte[]>
            {
                ["/boards/" + FirmwareSource.CatalogueName] = System.Text.Encoding.UTF8.GetBytes(
                    Catalogue(("SC20260", "2.0.0.0", "images/v2.ghi", Sha256(remote)))),
                ["/boards/images/v2.ghi"] = remote
            }))
            {
                var store = new FirmwareStore(Settings(
                    "<FirmwareSource Priority=\"1\" Type=\"Local\" Location=\"local\" />" +
                    $"<FirmwareSource Priority=\"2\" Type=\"Network\" Location=\"{server.Address}boards\" />"));

                var latest = await store.FindLatestAsync("SC20260");
                Assert.Equal(remote, latest.Data);
                Assert.True(latest.VerifyHash());

                // Nothing newer on the network: the local source is asked next.
                Assert.Equal(local, (await store.FindNewerAsync("SC20260", new Version(2, 0, 0, 0))).Data);
            }
        }

        /// <summary>Serves fixed files over HTTP on 127.0.0.1 for the Network source.</summary>
        internal sealed class FileServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();

            public string Address { get; }

            public FileServer(IDictionary<string, byte[]> files)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                Address = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(Address);
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await listener.GetContextAsync(); }
                        catch (Exception) { return; }

                        if (files.TryGetValue(context.Request.Url.AbsolutePath, out var data))
                            context.Response.OutputStream.Write(data, 0, data.Length);
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }
    }
}
