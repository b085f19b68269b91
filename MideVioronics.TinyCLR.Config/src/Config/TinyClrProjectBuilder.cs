/*
 * Builds a TinyCLR project with MSBuild and packages its output into three files: an encrypted
 * .tca upload image, a raw .bin deployment stream and a .key.txt key file. BuildAndGenerate runs
 * the pipeline in a fixed order. It builds, finds the entry assembly, gathers reference hint
 * paths, resolves dependencies and emits .pe files. It then feeds those to an engine on a TCA port
 * to get the raw stream, and finally encrypts and writes the outputs. Each checked step that fails
 * returns a BuildResult with Success false and a message. The hint-path dictionary is filled first
 * from the project's Import chain and then from NuGet assets, and entries already present are
 * never overwritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using MideVioronics.Bootloader.Interface;
using MideVioronics.TinyCLR.Debugger;
using MideVioronics.TinyCLR.Debugger.PortDefinitions;
using MideVioronics.TinyCLR.VisualStudio.ProjectSystem;

namespace MideVioronics.TinyCLR.Config
{
    internal static class TinyClrProjectBuilder
    {
        // Reads AppKey and AppVersion from tca.json next to the .csproj.
        // Both fields are optional — missing values come back as null (caller falls back to random key / default version).
        private static TcaJsonConfig ReadTcaJson(string path)
        {
            // A missing file yields null, so the caller falls back to the request values or to the
            // defaults.
            if (!File.Exists(path))
            {
                return null;
            }

            // The file is scanned with a regular expression rather than a JSON parser. Any read
            // error gives null, which the caller treats the same as a missing file.
            try
            {
                var raw = File.ReadAllText(path);
                return new TcaJsonConfig
                {
                    AppKey = ExtractJsonString(raw, "AppKey"),
                    AppVersion = ExtractJsonString(raw, "AppVersion")
                };
            }
            catch
            {
                return null;
            }
        }

        private static string ExtractJsonString(string json, string key)
        {
            var pattern = "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"";
            var match = Regex.Match(json, pattern);
            return match.Success ? match.Groups[1].Value : null;
        }

        internal sealed class BuildRequest
        {
            public string ProjectPath { get; set; }
            /// <summary>
            /// The same value is passed to MSBuild as /p:Configuration and used as the bin
            /// subfolder name that FindEntryAssembly searches.
            /// </summary>
            public string Configuration { get; set; } = "Debug";
            /// <summary>
            /// Used twice: as a case-insensitive substring to pick the TCA port, and through
            /// ConfigHelpers.DeviceTagFromName as the header Address.
            /// </summary>
            public string Device { get; set; } = "SC20xxx";
            public string Key { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// May name either a folder or a target .tca file; BuildAndGenerate tells the two apart
            /// by the .tca extension.
            /// </summary>
            public string OutputDirectory { get; set; }
        }

        private sealed class TcaJsonConfig
        {
            public string AppKey;
            public string AppVersion;
        }

        /// <summary>
        /// The three path properties are set only when Success is true.
        /// </summary>
        internal sealed class BuildResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string TcaPath { get; set; }
            public string RawPath { get; set; }
            public string KeyPath { get; set; }
        }

        internal static BuildResult BuildAndGenerate(BuildRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.ProjectPath) || !File.Exists(request.ProjectPath))
            {
                return new BuildResult { Success = false, Message = "Invalid project path." };
            }

            // Normalized once so that every later directory derived from it is absolute.
            var projectPath = Path.GetFullPath(request.ProjectPath);
            var projectDir = Path.GetDirectoryName(projectPath);

            // 1) Build project output through MSBuild.
            var msBuild = FindMsBuild();
            if (msBuild == null)
            {
                return new BuildResult
                {
                    Success = false,
                    Message =
                        "MSBuild.exe was not found. Install Visual Studio 2017 or later (any edition, with the .NET desktop workload) or the standalone Visual Studio Build Tools, then try again."
                };
            }

            string buildOut;
            // Quotes are stripped from the configuration so it cannot break out of the quoted
            // argument, and a null configuration becomes an empty string. Any nonzero MSBuild exit
            // code fails the build, and the combined stdout and stderr are returned in the
            // message.
            if (!RunProcess(msBuild, "\"" + projectPath + "\" /t:Build /p:Configuration=\"" + (request.Configuration ?? "").Replace("\"", "") + "\"",
                    projectDir, out buildOut))
            {
                return new BuildResult
                {
                    Success = false,
                    Message = "Build failed.\n" + buildOut
                };
            }

            // Fails early when the metadata processor executable cannot be found next to the app
            // or under the repository layout.
            var mpPath = FindMetadataProcessor();
            if (mpPath == null)
            {
                return new BuildResult
                {
                    Success = false,
                    Message = "MideVioronics.TinyCLR.MetadataProcessor.exe was not found."
                };
            }

            var entryAssemblyPath = FindEntryAssembly(projectPath, request.Configuration);
            if (entryAssemblyPath == null)
            {
                return new BuildResult
                {
                    Success = false,
                    Message = "Could not locate build output assembly."
                };
            }

            // 2) Pick the output folder: the chosen folder (or the folder of a chosen .tca path),
            //    otherwise the entry assembly output folder.
            string emitOutDir;
            // Stays null unless the caller named a .tca file; it later decides both the output
            // file name and whether a default path is built.
            string tcaPath = null;
            if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            {
                emitOutDir = Path.GetDirectoryName(entryAssemblyPath);
            }
            else
            {
                var candidate = Path.GetFullPath(request.OutputDirectory);
                // Example: "C:\out\app.tca" sets tcaPath to that file and the emit folder to
                // C:\out, while "C:\out" is used directly as the folder.
                if (candidate.EndsWith(".tca", StringComparison.OrdinalIgnoreCase))
                {
                    tcaPath = candidate;
                    emitOutDir = Path.GetDirectoryName(candidate);
                }
                else
                {
                    emitOutDir = candidate;
                }
            }

            // Created before dependency output because GenerateOutput writes the .pe files into
            // this folder and step 4 reads them back from it.
            Directory.CreateDirectory(emitOutDir);

            // 3) Collect hint paths from the project's `<Reference>` / `<Import>` chain
            //    and from the NuGet restore output.
            var hintPaths = ReadAllHintPaths(projectPath);
            // Package assets only add assembly names that the project files did not already
            // supply.
            AddPackageReferenceHintPaths(projectPath, hintPaths);

            // Search the project's output directory plus every directory mentioned by the hint paths.
            // The expected mscorlib version is taken from the first mscorlib.dll found there.
            var searchPaths = new List<string> { Path.GetDirectoryName(entryAssemblyPath) };
            // Directories are compared case-insensitively, and the entry assembly folder stays
            // first so that its mscorlib.dll is checked before any other.
            foreach (var hp in hintPaths.Values)
            {
                var dir = Path.GetDirectoryName(hp);
                if (!string.IsNullOrEmpty(dir) && !searchPaths.Contains(dir, StringComparer.OrdinalIgnoreCase))
                {
                    searchPaths.Add(dir);
                }
            }

            Version expectedMscorlibVersion = null;
            try
            {
                // The first search folder containing mscorlib.dll supplies the version; an
                // unreadable file leaves the version null.
                var anchorPath = searchPaths
                    .Select(f => Path.Combine(f, "mscorlib.dll"))
                    .FirstOrDefault(File.Exists);
                if (anchorPath != null)
                {
                    expectedMscorlibVersion = AssemblyName.GetAssemblyName(anchorPath).Version;
                }
            }
            catch { expectedMscorlibVersion = null; }

            var resolver = new DependencyResolver(hintPaths, searchPaths, expectedMscorlibVersion);
            var deps = resolver.Resolve(entryAssemblyPath, true);

            if (!deps.Success)
            {
                return new BuildResult { Success = false, Message = "Dependency resolution failed.\n" + string.Join("\n", deps.Errors) };
            }

            // Failure is detected textually: any output line containing "error", in any casing,
            // stops packaging.
            var mpOutput = deps.GenerateOutput(false, emitOutDir);
            if (mpOutput.Any(e => e.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return new BuildResult { Success = false, Message = "MetadataProcessor failed.\n" + string.Join("\n", mpOutput) };
            }

            // 4) Build the deployment list from the emitted .pe files, each padded to 4 bytes.
            // Secure assemblies get the 's' prefix, all others the 'o' prefix.
            var deploymentBlobs = new List<KeyValuePair<string, byte[]>>();
            foreach (var dep in deps.Dependencies)
            {
                // Dependencies with no emitted .pe file are skipped without an error.
                var pePath = Path.Combine(emitOutDir, dep.Name.Name + ".pe");
                if (File.Exists(pePath))
                {
                    var pe = File.ReadAllBytes(pePath);
                    // Rounds the length up to a multiple of 4 and leaves the padding bytes zero:
                    // 1001 bytes become 1004, and 1000 stays 1000.
                    var block = new byte[((pe.Length + 3) / 4) * 4];
                    Array.Copy(pe, block, pe.Length);
                    // The one-letter prefix is prepended to the assembly name to form the entry
                    // key, for example "oFoo" or "sFoo".
                    var prefix = IsSecuredAssembly(dep) ? "s" : "o";
                    deploymentBlobs.Add(new KeyValuePair<string, byte[]>(prefix + dep.Name.Name, block));
                }
            }

            // 5) Produce the RAW deployment stream through a TCA port.
            var port = SelectTcaPort(request.Device);
            // SelectTcaPort returns null only when no TCA port is enumerated at all.
            if (port == null)
            {
                return new BuildResult { Success = false, Message = "No TCA generation port was available." };
            }

            var engine = new Engine(port)
            {
                StopDebuggerOnConnect = true
            };

            byte[] raw;
            // The using block disposes the engine on every exit, including the early return when
            // Deployment_Execute fails, but only after the raw buffer has been captured.
            using (engine)
            {
                engine.Start();
                // The progress callback is a no-op, so packaging reports nothing until it
                // finishes.
                if (!engine.Deployment_Execute(deploymentBlobs, false, _ => { }))
                {
                    return new BuildResult { Success = false, Message = "Failed to package deployment data using TinyCLR engine." };
                }

                raw = engine.GetRawAssmBuffer();
            }

            if (raw == null || raw.Length == 0)
            {
                return new BuildResult { Success = false, Message = "Raw deployment buffer is empty." };
            }

            // 6) Resolve key and version from request, then tca.json, then defaults.
            var tcaJsonPath = Path.Combine(projectDir, "tca.json");
            // tca.json is read from the project folder, not from the output folder.
            var tcaConfig = ReadTcaJson(tcaJsonPath);

            // A blank request key falls back to tca.json. If that is also null,
            // ResolveApplicationKey generates a random key.
            var key = !string.IsNullOrWhiteSpace(request.Key) ? request.Key : tcaConfig?.AppKey;
            // An empty AppVersion string in tca.json is not replaced by the default, because ??
            // only catches null.
            var version = !string.IsNullOrWhiteSpace(request.Version)
                ? request.Version
                : (tcaConfig?.AppVersion ?? "0.0.0.1");

            // Null here means a key was supplied but failed ConfigHelpers.ValidateKey.
            var appKey = ResolveApplicationKey(key);
            if (appKey == null)
            {
                return new BuildResult { Success = false, Message = "Invalid key format. Expected: AA-BB-CC-...-FF" };
            }

            uint appVersionInt;
            try
            {
                // Any exception from the conversion is reported as a version format error.
                appVersionInt = ConfigHelpers.VersionStringToInteger(version);
            }
            catch
            {
                return new BuildResult { Success = false, Message = "Invalid version format. Expected: major.minor.build.revision" };
            }

            // Example: Foo.csproj with no .tca path gives Foo.tca, Foo.bin and Foo.key.txt in the
            // emit folder. An OutputDirectory of C:\out\app.tca gives C:\out\app.tca, app.bin and
            // app.key.txt.
            var tcaName = tcaPath != null
                ? Path.GetFileNameWithoutExtension(tcaPath)
                : Path.GetFileNameWithoutExtension(projectPath);
            var outTcaPath = tcaPath ?? Path.Combine(emitOutDir, tcaName + ".tca");
            var outBinPath = Path.Combine(emitOutDir, tcaName + ".bin");
            var outKeyPath = Path.Combine(emitOutDir, tcaName + ".key.txt");

            // 7) Build the .tca: header area followed by the raw stream, padded with random bytes
            //    to whole 1 KB blocks plus one extra block.
            var tca = new byte[((raw.Length + 1023) / 1024) * 1024 + 1024];
            // The buffer above is the raw length rounded up to whole 1024-byte blocks plus one
            // more block. A 1500-byte stream gives 2048 + 1024 = 3072 bytes, which leaves room for
            // the header whenever UploadHeader.TotalSize is at most 1024. Filling the whole buffer
            // first makes both the tail padding and the unused header bytes random.
            var random = new Random();
            random.NextBytes(tca);
            // The raw stream starts right after the header area, so the header can later be
            // written and encrypted without touching it.
            Array.Copy(raw, 0L, tca, UploadHeader.TotalSize, raw.Length);

            // Two ciphers are used: the header is encrypted with the fixed upload-header key, and
            // the body with the application key.
            var uploadXtea = new Xtea(ConfigHelpers.AppUploadHeaderKey);
            var appXtea = new Xtea(appKey);

            // The CRC covers everything after the header and is computed before encryption.
            var crc = Crc.CalculuateCrc16(tca, (int)UploadHeader.TotalSize,
                tca.Length - (int)UploadHeader.TotalSize);

            // The body, including its random padding, is encrypted in place after the CRC has been
            // taken over its plaintext.
            appXtea.Encrypt(tca, (int)UploadHeader.TotalSize, tca.Length - (int)UploadHeader.TotalSize);

            // Size is written as 0; the body length can only be inferred from the file size.
            var tcaHeader = new UploadHeader
            {
                MagicNumber = 0x29913DDF,
                Address = ConfigHelpers.DeviceTagFromName(request.Device),
                Size = 0,
                Crc = crc,
                Version = appVersionInt
            };

            // The MemoryStream wraps the tca array itself, so serializing writes the header
            // directly over the random bytes at its start.
            using (var writer = new BinaryWriter(new MemoryStream(tca)))
            {
                tcaHeader.Serialize(writer);
            }

            // The header must be encrypted only after it is serialized; encrypting first would
            // leave plaintext overwriting the ciphertext.
            uploadXtea.Encrypt(tca, 0, (int)UploadHeader.TotalSize);

            File.WriteAllBytes(outTcaPath, tca);
            // The .bin holds the unencrypted raw stream exactly as the engine produced it.
            File.WriteAllBytes(outBinPath, raw);
            // The key file records the application key, including a randomly generated one, which
            // otherwise exists only inside the encrypted .tca.
            File.WriteAllText(outKeyPath, BuildKeyFile(appKey, version));

            return new BuildResult
            {
                Success = true,
                Message = "Build and package completed.",
                TcaPath = outTcaPath,
                RawPath = outBinPath,
                KeyPath = outKeyPath
            };
        }

        /// <summary>
        /// Picks the first enumerated port whose DisplayName contains the device string, ignoring
        /// case. When no port matches or the device is blank, it uses the first port.
        /// </summary>
        private static PortDefinition SelectTcaPort(string device)
        {
            var ports = PortDefinition_Tca.EnumeratePorts();
            if (ports == null || ports.Length == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(device))
            {
                var matched = ports.FirstOrDefault(p => p.DisplayName.IndexOf(device, StringComparison.OrdinalIgnoreCase) >= 0);
                if (matched != null)
                {
                    return matched;
                }
            }

            return ports[0];
        }

        /// <summary>
        /// Writes the version followed by the key as a C# byte-array literal. Each key word is
        /// split with BitConverter in machine byte order, so on little-endian hardware 0x04030201
        /// prints as 0x01, 0x02, 0x03, 0x04. A comma follows only the first 15 bytes, which fits a
        /// key of four words.
        /// </summary>
        private static string BuildKeyFile(uint[] applicationKey, string version)
        {
            var content = "Version: " + version + "\n\n";
            content += "Key in C# Code:\nbyte[] ApplicationKey = new byte[]{";
            for (var i = 0; i < applicationKey.Length; i++)
            {
                var bytes = BitConverter.GetBytes(applicationKey[i]);
                for (var j = 0; j < bytes.Length; j++)
                {
                    // The flattened byte index i * 4 + j decides the separators: no leading space
                    // before the first byte, and no comma after byte 15.
                    content += (i * 4 + j > 0 ? " " : "") + "0x" + bytes[j].ToString("x2") + (i * 4 + j < 15 ? "," : "");
                }
            }
            content += "};";

            return content;
        }

        // Generates a random AppKey when no key was given; otherwise validates and converts the given one.
        private static uint[] ResolveApplicationKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                // A random 16-byte key is formatted as uppercase "AA-BB-..." text, so it passes
                // through the same ToKey32 conversion as a key the user supplied.
                var buffer = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(buffer);
                }
                return ConfigHelpers.ToKey32(string.Join("-", buffer.Select(b => b.ToString("X2"))));
            }

            if (!ConfigHelpers.ValidateKey(key))
            {
                return null;
            }

            return ConfigHelpers.ToKey32(key);
        }

        // An assembly is "secure" when it carries an AssemblyConfigurationAttribute with the
        // constructor argument "secure". mscorlib is never treated as secure.
        private static bool IsSecuredAssembly(Dependency dep)
        {
            // Ordinal comparison, so only the exact name "mscorlib" is excluded.
            if (string.Equals(dep.Name.Name, "mscorlib", StringComparison.Ordinal))
            {
                return false;
            }

            // Any load or reflection error makes the assembly count as not secured.
            try
            {
                var asm = ReflectionOnlyLoad(dep.Path);
                foreach (var attr in asm.GetCustomAttributesData())
                {
                    if (attr.AttributeType != typeof(AssemblyConfigurationAttribute))
                    {
                        continue;
                    }

                    // Any constructor argument equal to "secure", ignoring case, is enough.
                    foreach (var arg in attr.ConstructorArguments)
                    {
                        var value = arg.Value?.ToString();
                        if (string.Equals(value, "secure", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Loading from a byte array rather than a file path keeps the file unlocked. A normal load
        /// is tried only when the reflection-only load throws.
        /// </summary>
        private static Assembly ReflectionOnlyLoad(string path)
        {
            try
            {
                return Assembly.ReflectionOnlyLoad(File.ReadAllBytes(path));
            }
            catch
            {
                return Assembly.Load(File.ReadAllBytes(path));
            }
        }

        // Walks the project's obj/project.assets.json for PackageReferences and adds
        // an entry per package compile assembly found in the package folders.
        private static void AddPackageReferenceHintPaths(string projectPath, Dictionary<string, string> hintPaths)
        {
            // Every exception is swallowed, so a malformed assets file only means fewer hint
            // paths.
            try
            {
                var projectDir = Path.GetDirectoryName(Path.GetFullPath(projectPath));
                if (string.IsNullOrEmpty(projectDir))
                {
                    return;
                }

                var assetsPath = Path.Combine(projectDir, "obj", "project.assets.json");
                if (!File.Exists(assetsPath))
                {
                    return;
                }

                var raw = File.ReadAllText(assetsPath);
                // Raised from the serializer's default length limit, because restore asset files
                // can be large.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var json = ser.DeserializeObject(raw) as Dictionary<string, object>;
                if (json == null)
                {
                    return;
                }

                if (!json.TryGetValue("libraries", out var librariesObj) || !(librariesObj is Dictionary<string, object> libraries))
                {
                    return;
                }

                if (!json.TryGetValue("targets", out var targetsObj) || !(targetsObj is Dictionary<string, object> targets))
                {
                    return;
                }

                // Package folder roots are the keys of the packageFolders object; with none, no
                // candidate path can be built.
                var packageFolders = json.TryGetValue("packageFolders", out var pkgObj) && pkgObj is Dictionary<string, object> pkg
                    ? pkg.Keys.ToList()
                    : new List<string>();
                if (packageFolders.Count == 0)
                {
                    return;
                }

                // Every target framework section is scanned, and the first existing file for a
                // given assembly name wins across all of them.
                foreach (var target in targets.Values.OfType<Dictionary<string, object>>())
                {
                    foreach (var kvp in target)
                    {
                        if (!(kvp.Value is Dictionary<string, object> targetPkg))
                        {
                            continue;
                        }

                        if (!targetPkg.TryGetValue("type", out var typeObj) || (typeObj as string) != "package")
                        {
                            continue;
                        }

                        if (!targetPkg.TryGetValue("compile", out var compileObj))
                        {
                            continue;
                        }

                        if (!(compileObj is Dictionary<string, object> compileList))
                        {
                            continue;
                        }

                        // The library path comes from the top-level libraries section under the
                        // same "name/version" key as the target entry.
                        if (!libraries.TryGetValue(kvp.Key, out var libEntry))
                        {
                            continue;
                        }

                        if (!(libEntry is Dictionary<string, object> libDict))
                        {
                            continue;
                        }

                        if (!libDict.TryGetValue("path", out var pathObj))
                        {
                            continue;
                        }

                        var pathValue = pathObj as string;
                        if (string.IsNullOrEmpty(pathValue))
                        {
                            continue;
                        }

                        foreach (var compileKey in compileList.Keys)
                        {
                            // Entries ending in "_._" are NuGet's empty-folder placeholders, not
                            // real assemblies.
                            if (compileKey.EndsWith("_._"))
                            {
                                continue;
                            }

                            var fileName = Path.GetFileNameWithoutExtension(compileKey);
                            // The dictionary ignores case, so a name already taken from the
                            // project files blocks a package entry in any casing.
                            if (string.IsNullOrEmpty(fileName) || hintPaths.ContainsKey(fileName))
                            {
                                continue;
                            }

                            // Example: library path "foo/1.0.0" and compile key
                            // "lib/net452/Foo.dll" under root C:\pkgs give
                            // C:\pkgs\foo\1.0.0\lib\net452\Foo.dll, stored under "Foo".
                            var relative = (pathValue + "/" + compileKey).Replace('/', Path.DirectorySeparatorChar);
                            foreach (var pkgFolder in packageFolders)
                            {
                                var candidate = Path.GetFullPath(Path.Combine(pkgFolder, relative));
                                if (File.Exists(candidate))
                                {
                                    hintPaths[fileName] = candidate;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Fall back silently — this enrichment is best-effort.
            }
        }

        // Walks the project file (and all imported files) for <Reference Include="X">
        // elements with <HintPath> children. Returns a dictionary keyed on the assembly short name
        // (e.g. "mscorlib") with the absolute HintPath as the value.
        private static Dictionary<string, string> ReadAllHintPaths(string projectPath)
        {
            // Case-insensitive keys, so "MsCorLib" and "mscorlib" share one entry.
            var hintPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Tracks files already read so that repeated or cyclic imports are parsed only once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ReadHintPathsRecursive(Path.GetFullPath(projectPath), hintPaths, visited);
            return hintPaths;
        }

        /// <summary>
        /// Within each file, References are collected before Imports are followed. Entries from the
        /// project itself and from earlier files therefore take precedence over those from later
        /// imports.
        /// </summary>
        private static void ReadHintPathsRecursive(string filePath, Dictionary<string, string> hintPaths, HashSet<string> visited)
        {
            // The existence check runs before Add, so a missing file is never recorded as visited.
            if (!File.Exists(filePath) || !visited.Add(filePath))
            {
                return;
            }

            XDocument doc;
            try
            {
                doc = XDocument.Load(filePath);
            }
            catch
            {
                return;
            }

            // Takes the namespace from the root so that lookups work for both namespaced project
            // files and namespace-free ones.
            var ns = doc.Root.Name.Namespace;
            var fileDir = Path.GetDirectoryName(filePath);

            // Descendants finds References in every ItemGroup, and any MSBuild Condition on them
            // is ignored.
            foreach (var reference in doc.Descendants(ns + "Reference"))
            {
                var include = reference.Attribute("Include")?.Value;
                var hintPath = reference.Element(ns + "HintPath")?.Value;
                if (string.IsNullOrWhiteSpace(include) || string.IsNullOrWhiteSpace(hintPath))
                {
                    continue;
                }

                // Strip version/culture/publicKeyToken suffix — keep only the simple assembly name.
                var simpleName = include.Split(',')[0].Trim();
                // Example: "mscorlib, Version=..., Culture=neutral" in C:\p\a.csproj with hint
                // "..\lib\mscorlib.dll" gives key mscorlib and path C:\lib\mscorlib.dll.
                var resolved = ResolveMsBuildPath(hintPath, fileDir);

                // The first HintPath found wins.
                if (!hintPaths.ContainsKey(simpleName))
                {
                    hintPaths[simpleName] = resolved;
                }
            }

            // Descend into any imported .props/.targets file.
            foreach (var importElement in doc.Descendants(ns + "Import"))
            {
                // Imports are followed only when the expanded path exists; paths still holding
                // other $(...) properties usually fail that check and are skipped.
                var importAttr = importElement.Attribute("Project")?.Value;
                if (string.IsNullOrWhiteSpace(importAttr))
                {
                    continue;
                }

                var resolved = ResolveMsBuildPath(importAttr, fileDir);
                if (File.Exists(resolved))
                {
                    ReadHintPathsRecursive(resolved, hintPaths, visited);
                }
            }
        }

        private static string ResolveMsBuildPath(string raw, string fileDir)
        {
            // Only these two properties are expanded, both from the containing file's directory;
            // any other $(...) text stays literal.
            var expanded = raw
                .Replace("$(MSBuildThisFileDirectory)", fileDir + Path.DirectorySeparatorChar)
                .Replace("$(MSBuildThisFileFullPath)", fileDir);

            // Relative results are taken against the directory of the file that contains them, not
            // the current directory.
            if (!Path.IsPathRooted(expanded))
            {
                expanded = Path.Combine(fileDir, expanded);
            }

            // GetFullPath collapses ".." segments; if it throws, for example on characters left
            // from unexpanded text, the combined string is returned as it is.
            try
            {
                return Path.GetFullPath(expanded);
            }
            catch
            {
                return expanded;
            }
        }

        private static string FindEntryAssembly(string projectPath, string configuration)
        {
            var dir = Path.GetDirectoryName(projectPath);
            var assemblyName = Path.GetFileNameWithoutExtension(projectPath);
            // Defaults used when the project XML lacks these elements or cannot be parsed: the
            // project file name and Library.
            var outputType = "Library";

            try
            {
                var doc = XDocument.Load(projectPath);
                var ns = doc.Root.Name.Namespace;
                var nameElem = doc.Descendants(ns + "AssemblyName").FirstOrDefault();
                if (nameElem != null && !string.IsNullOrWhiteSpace(nameElem.Value))
                {
                    assemblyName = nameElem.Value.Trim();
                }

                var typeElem = doc.Descendants(ns + "OutputType").FirstOrDefault();
                if (typeElem != null && !string.IsNullOrWhiteSpace(typeElem.Value))
                {
                    outputType = typeElem.Value.Trim();
                }
            }
            catch
            {
                // fall back to defaults if project XML cannot be parsed
            }

            // Example: AssemblyName Bar with OutputType Exe and configuration Debug is first
            // looked for as bin\Debug\Bar.exe.
            var ext = outputType.Equals("Exe", StringComparison.OrdinalIgnoreCase)
                      || outputType.Equals("WinExe", StringComparison.OrdinalIgnoreCase)
                ? ".exe"
                : ".dll";

            var candidate = Path.Combine(dir, "bin", configuration, assemblyName + ext);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            // Fallback: any Bar.* ending in .dll or .exe anywhere below bin\<configuration>, which
            // covers per-framework subfolders.
            var root = Path.Combine(dir, "bin", configuration);
            if (!Directory.Exists(root))
            {
                return null;
            }

            return Directory.GetFiles(root, assemblyName + ".*", SearchOption.AllDirectories)
                .FirstOrDefault(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        }

        private static bool RunProcess(string file, string args, string workingDirectory, out string output)
        {
            output = "";
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = file,
                        Arguments = args,
                        WorkingDirectory = workingDirectory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    process.Start();
                    // Stdout and stderr are joined into one text, with stdout first.
                    output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                // A process that cannot start reports the exception message as its output.
                output = ex.Message;
                return false;
            }
        }

        private static string FindMsBuild()
        {
            // The first line of "where msbuild" output is taken, provided that file exists.
            if (TryRunCapture("where", "msbuild", out var whereResult))
            {
                var first = whereResult.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(first) && File.Exists(first))
                {
                    return first;
                }
            }

            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrEmpty(programFilesX86))
            {
                var installer = Path.Combine(programFilesX86, "Microsoft Visual Studio", "Installer", "vswhere.exe");
                // vswhere picks the newest install, including prereleases, that has the MSBuild
                // component, and prints matching MSBuild.exe paths; the first line is used.
                if (File.Exists(installer) && TryRunCapture(installer, "-latest -prerelease -products * -requires Microsoft.Component.MSBuild -find MSBuild\\**\\Bin\\MSBuild.exe", out var vsWhere))
                {
                    var first = vsWhere.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(first) && File.Exists(first))
                    {
                        return first;
                    }
                }
            }

            return null;
        }

        private static bool TryRunCapture(string file, string args, out string output)
        {
            output = "";
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = file,
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    process.Start();
                    // Only stdout is captured, and success requires exit code 0; "where" exits
                    // nonzero when nothing is found.
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static string FindMetadataProcessor()
        {
            // The executable is first looked for next to the running application.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MideVioronics.TinyCLR.MetadataProcessor.exe");
            if (File.Exists(path))
            {
                return path;
            }

            var repoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
            if (repoRoot != null)
            {
                // Fallback: a fixed path below the repository root located by FindRepoRoot.
                var candidate = Path.Combine(repoRoot, "TinyCLR-Devices", "Tools", "MetadataProcessor", "MideVio.458030E4", "Release", "MideVioronics.TinyCLR.MetadataProcessor.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static string FindRepoRoot(string path)
        {
            // Walks up from the starting directory itself to the filesystem root. The first folder
            // that holds both TinyCLR-SDK and TinyCLR-Devices is the root; reaching the top
            // without a match gives null.
            var dir = new DirectoryInfo(path);
            while (dir != null)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "TinyCLR-SDK")) &&
                    Directory.Exists(Path.Combine(dir.FullName, "TinyCLR-Devices")))
                {
                    return dir.FullName;
                }

                dir = dir.Parent;
            }

            return null;
        }
    }
}
