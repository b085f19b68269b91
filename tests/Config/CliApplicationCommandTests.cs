/*
 * Runs the config CLI's application and firmware commands against simulated boards through Run,
 * checking exit codes, printed text and each board's recorded state. An app is saved from one
 * board into a key-protected .tca file, inspected, and loaded onto another board. Bad keys,
 * versions, paths and short files are refused. Erase-all and update-firmware are tested with
 * firmware images built here, one of them damaged, and with images picked from a local firmware
 * store catalogue.
 */
using System;
using System.IO;
using MideVioronics.Bootloader.Interface;
using MideVioronics.TinyCLR.Config;
using Xunit;
using static MideVioronics.TinyCLR.Tests.Config.SimulatedBoards;

namespace MideVioronics.TinyCLR.Tests.Config
{
    /// <summary>
    /// xUnit runs the tests of one named collection one after another, so the classes sharing this
    /// collection never use their simulated boards at the same time.
    /// </summary>
    [Collection("SimulatedBoards")]
    public class CliApplicationCommandTests : IDisposable
    {
        /// <summary>
        /// A well-formed key used where the key must not match the one the file was saved with.
        /// </summary>
        const string WrongKey = "00-11-22-33-44-55-66-77-88-99-AA-BB-CC-DD-EE-FE";

        readonly SimulatedBoards boards = new SimulatedBoards();

        string FilePath(string name) => Path.Combine(boards.Folder, name);

        public void Dispose() => boards.Dispose();

        /// <summary>A firmware image for the board's loader: header area encrypted with the firmware header key, then the firmware.</summary>
        static byte[] FirmwareImage(uint version)
        {
            // The first TotalSize bytes hold the header and the rest, 5000 bytes here, is the
            // firmware body.
            var image = new byte[UploadHeader.TotalSize + 5000];
            // A fixed seed gives the same body, and so the same CRC, on every call.
            new Random(7).NextBytes(image);
            var bodySize = image.Length - (int)UploadHeader.TotalSize;
            // The header records the body's size and CRC16 and is written over the start of the
            // array itself, since the MemoryStream wraps image.
            new UploadHeader { Version = version, Size = (uint)bodySize, Crc = Crc.CalculuateCrc16(image, (int)UploadHeader.TotalSize, bodySize) }
                .Serialize(new BinaryWriter(new MemoryStream(image)));
            // Only the header area is encrypted; the body stays plain.
            new Xtea(new[] { 399344846u, 605897715u, 831303620u, 1228281510u }).Encrypt(image, 0, (int)UploadHeader.TotalSize);
            return image;
        }

        [Fact]
        public void SavedApplicationLoadsOntoAnotherBoard()
        {
            var source = boards.Add("SC20260", "deployed: o " + Convert.ToBase64String(Pe("MyApp", "2.0.0.0")));
            var target = boards.Add("SC20100");
            var tca = FilePath("app.tca");

            Assert.Equal(0, Run(out _, "-cmd:save-app", "--port:" + source, "--out:" + tca, "--key:" + Key, "--version:1.2.3.4"));

            Assert.Equal(0, Run(out var info, "-cmd:tca-info", "--file:" + tca, "--key:" + Key, "--json"));
            Assert.Contains("\"magicValid\":true", info);
            Assert.Contains("\"version\":\"1.2.3.4\"", info);
            // The target is the source board's family, so another board of that family can load
            // the file.
            Assert.Contains("\"target\":\"SC20xxx\"", info);
            Assert.Contains("\"keyStatus\":\"valid\"", info);

            Assert.Equal(0, Run(out _, "-cmd:load-app", "--port:" + target, "--file:" + tca, "--key:" + Key));
            Run(out var assemblies, "-cmd:assemblies", "--port:" + target);
            Assert.Contains("MyApp 2.0.0.0", assemblies);
        }

        [Fact]
        public void ApplicationFileErrorsAreReported()
        {
            var port = boards.Add("SC20260");
            var tca = FilePath("app.tca");

            // A key with too few pairs, a version part that is not a number and an output named
            // .bin instead of .tca are all input errors, -4, and none of them leaves a file.
            Assert.Equal(-4, Run(out _, "-cmd:save-app", "--port:" + port, "--out:" + tca, "--key:00-11", "--version:1.2.3.4"));
            Assert.Equal(-4, Run(out _, "-cmd:save-app", "--port:" + port, "--out:" + tca, "--key:" + Key, "--version:1.x"));
            Assert.Equal(-4, Run(out _, "-cmd:save-app", "--port:" + port, "--out:" + FilePath("app.bin"), "--key:" + Key, "--version:1.2.3.4"));
            Assert.False(File.Exists(tca));

            Assert.Equal(0, Run(out _, "-cmd:save-app", "--port:" + port, "--out:" + tca, "--key:" + Key, "--version:1.2.3.4"));
            // With the wrong key tca-info still reads the file and reports a mismatch with -3,
            // while load-app refuses the same file with -4.
            Assert.Equal(-3, Run(out var info, "-cmd:tca-info", "--file:" + tca, "--key:" + WrongKey));
            Assert.Contains("mismatch", info);
            Assert.Equal(-4, Run(out _, "-cmd:tca-info", "--file:" + FilePath("missing.tca")));
            // One byte short of the header is an input error.
            File.WriteAllBytes(FilePath("short.tca"), new byte[UploadHeader.TotalSize - 1]);
            Assert.Equal(-4, Run(out _, "-cmd:tca-info", "--file:" + FilePath("short.tca")));

            Assert.Equal(-4, Run(out var load, "-cmd:load-app", "--port:" + port, "--file:" + tca, "--key:" + WrongKey));
            Assert.Contains("Invalid .tca file or key.", load);
        }

        [Fact]
        public void EraseAllGoesThroughTheLoader()
        {
            var running = boards.Add("SC20260");
            var loader = boards.Add("SC13048", "mode: loader");

            Assert.Equal(0, Run(out _, "-cmd:erase-all", "--yes", "--port:" + running));
            // Erasing the running board goes through its loader, which then answers on the port
            // name with -loader appended; its firmware and deployed app are both gone.
            Assert.Equal(0, Run(out var info, "-cmd:info", "--port:" + running + "-loader"));
            Assert.Contains("mode: bootloader", info);
            Assert.Contains("firmware: none", boards.State("SC20260"));
            Assert.DoesNotContain("deployed:", boards.State("SC20260"));

            Assert.Equal(0, Run(out _, "-cmd:erase-all", "--yes", "--port:" + loader));
            Assert.Contains("firmware: none", boards.State("SC13048"));
        }

        [Fact]
        public void UpdateFirmwareUploadsTheImageAndStartsIt()
        {
            var port = boards.Add("SC20260");
            File.WriteAllBytes(FilePath("fw.ghi"), FirmwareImage(0x03010007));
            var damaged = FirmwareImage(0x04000000);
            // Flipping the last byte changes the body after its CRC was computed, so the board
            // must reject the upload and keep 3.1.0.7.
            damaged[damaged.Length - 1] ^= 0xFF;
            File.WriteAllBytes(FilePath("bad.ghi"), damaged);

            Assert.Equal(0, Run(out _, "-cmd:update-firmware", "--port:" + port, "--file:" + FilePath("fw.ghi")));
            Run(out var info, "-cmd:info", "--port:" + port);
            // 0x03010007 is read one byte per part, giving 3.1.0.7.
            Assert.Contains("3.1.0.7", info);

            Assert.Equal(-3, Run(out var corrupt, "-cmd:update-firmware", "--port:" + port, "--file:" + FilePath("bad.ghi")));
            Assert.Contains("The uploaded file is corrupt.", corrupt);
            Assert.Contains("firmware: 3.1.0.7", boards.State("SC20260"));

            Assert.Equal(-4, Run(out _, "-cmd:update-firmware", "--port:" + port, "--file:" + FilePath("missing.ghi")));
        }

        [Fact]
        public void UpdateFirmwareWithoutAFileTakesTheNewestFromTheStore()
        {
            var port = boards.Add("SC20260");

            // The shipped settings name the folder Firmware beside the exe (a source of unset type: local); none is there.
            Assert.Equal(-3, Run(out var output, "-cmd:update-firmware", "--port:" + port));
            Assert.Contains("No update found.", output);

            // The store is the Firmware folder beside the test binaries, where the shipped
            // settings look; it is deleted in finally so later runs find none.
            var store = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware")).FullName;
            try
            {
                var image = FirmwareImage(0x03010007);
                File.WriteAllBytes(Path.Combine(store, "fw.ghi"), image);
                var catalogue = Path.Combine(store, FirmwareSource.CatalogueName);
                // Entries give board, version, file and SHA-256; the older versions and the other
                // board's entry name a missing file, so only picking the highest version for this
                // board can succeed.
                File.WriteAllText(catalogue, FirmwareStoreTests.Catalogue(("SC20260", "3.0.0.0", "gone.ghi", ""),
                    ("SC20260", "3.1.0.7", "fw.ghi", FirmwareStoreTests.Sha256(image)), ("SC20260", "2.0.0.0", "gone.ghi", ""),
                    ("SC20100", "4.0.0.0", "gone.ghi", "")));

                Assert.Equal(0, Run(out output, "-cmd:update-firmware", "--port:" + port));
                Assert.Contains("firmware: 3.1.0.7", boards.State("SC20260"));

                // A newer entry whose hash does not match fw.ghi makes the command refuse the file
                // with -3.
                File.WriteAllText(catalogue, FirmwareStoreTests.Catalogue(("SC20260", "3.2.0.0", "fw.ghi", FirmwareStoreTests.Sha256(new byte[1]))));
                Assert.Equal(-3, Run(out output, "-cmd:update-firmware", "--port:" + port));
                Assert.Contains("The firmware file is corrupt.", output);
            }
            finally
            {
                Directory.Delete(store, true);
            }
        }
    }
}
