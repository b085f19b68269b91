/*
 * Checks that FirmwareStore asks its firmware sources in priority order. Each test gets a
 * temporary folder with a Local source holding a catalogue and one image. A loopback FileServer
 * serves a second catalogue and image as a Network source, and a settings file lists both sources
 * with priorities. The assertions show that the Priority 2 source is asked first, and that its
 * answer wins over a newer local image. They also show that FindNewerAsync moves on to the next
 * source when one has nothing newer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path, and Dispose removes it with all its contents.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "fwstore-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// local/fw matches the Location "local" in the settings and the relative Uri "fw/v3.bin"
        /// in the local catalogue.
        /// </summary>
        public FirmwareStoreTests() => Directory.CreateDirectory(Path.Combine(folder, "local", "fw"));

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Lowercase hex of the SHA-256 digest, two characters per byte (0x0A becomes "0a"), in the
        /// form written into each catalogue's Hash attribute.
        /// </summary>
        internal static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Groups entries by device, so two SC20260 entries share one Device element and one
        /// FirmwareList. Values are inserted unescaped, so they must not contain quotes, &amp; or
        /// &lt;.
        /// </summary>
        internal static string Catalogue(params (string device, string version, string uri, string hash)[] entries) =>
            "<DeviceList>" + string.Concat(entries.GroupBy(e => e.device).Select(d =>
                $"<Device Name=\"{d.Key}\"><FirmwareList>" +
                string.Concat(d.Select(e => $"<Firmware Version=\"{e.version}\" Released=\"2026-01-02\" Uri=\"{e.uri}\" Hash=\"{e.hash}\" />")) +
                "</FirmwareList></Device>")) + "</DeviceList>";

        [Fact]
        public async Task HigherPriorityNetworkSourceIsAskedFirst()
        {
            // The two images differ in content, so comparing Data shows which source answered.
            byte[] local = { 1 }, remote = { 9, 9 };
            File.WriteAllBytes(Path.Combine(folder, "local", "fw", "v3.bin"), local);
            File.WriteAllText(Path.Combine(folder, "local", FirmwareSource.CatalogueName),
                Catalogue(("SC20260", "3.0.0.0", "fw/v3.bin", Sha256(local))));

            // The server answers only these two paths, so the store has to fetch the catalogue
            // under /boards/ and resolve the relative Uri images/v2.ghi against it.
            using (var server = new FileServer(new Dictionary<string, byte[]>
            {
                ["/boards/" + FirmwareSource.CatalogueName] = System.Text.Encoding.UTF8.GetBytes(
                    Catalogue(("SC20260", "2.0.0.0", "images/v2.ghi", Sha256(remote)))),
                ["/boards/images/v2.ghi"] = remote
            }))
            {
                // The Network Location is the server address, which ends in a slash, plus
                // "boards".
                var settings = Path.Combine(folder, FirmwareStore.SettingsName);
                File.WriteAllText(settings, "<FirmwareSources>" +
                    "<FirmwareSource Priority=\"1\" Type=\"Local\" Location=\"local\" />" +
                    $"<FirmwareSource Priority=\"2\" Type=\"Network\" Location=\"{server.Address}boards\" />" +
                    "</FirmwareSources>");
                var store = new FirmwareStore(settings);

                var latest = await store.FindLatestAsync("SC20260");
                Assert.Equal(remote, latest.Data);

                // Nothing newer on the network: the local source is asked next; then nothing is newer anywhere.
                var newer = await store.FindNewerAsync("SC20260", new Version(2, 0, 0, 0));
                Assert.Equal(local, newer.Data);
                Assert.Equal(UploadFormat.BinaryImage, newer.Format);
                Assert.Null(await store.FindNewerAsync("SC20260", new Version(3, 0, 0, 0)));
            }
        }

        /// <summary>Serves fixed files over HTTP on 127.0.0.1 for the Network source.</summary>
        sealed class FileServer : IDisposable
        {
            readonly HttpListener listener;

            public string Address { get; }

            public FileServer(IDictionary<string, byte[]> files)
            {
                // The probe's port is free only until the listener binds it; another process may take it between: probe again.
                for (var attempt = 1; listener == null; attempt++)
                {
                    // Port 0 lets the OS pick a free port, and the probe is stopped at once so the
                    // HttpListener can take the same port.
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                    probe.Stop();

                    var candidate = new HttpListener();
                    candidate.Prefixes.Add(address);
                    try
                    {
                        candidate.Start();
                        (listener, Address) = (candidate, address);
                    }
                    catch (Win32Exception) when (attempt < 10)
                    {
                        // HttpListenerException derives from Win32Exception. The filter lets only
                        // the first nine failures retry, so a tenth failure escapes the
                        // constructor.
                        candidate.Close();
                    }
                }

                // The loop ends when GetContextAsync throws, which happens once Dispose closes the
                // listener. A path not in files gets 404 with an empty body, and Close sends the
                // response either way.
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

            /// <summary>
            /// Closing the listener also ends the background request loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }
    }
}
