/*
 * Builds the reference graph of a .NET entry assembly from hint paths and search folders, then
 * runs an external metadata processor over it. DependencyResolver.Resolve clears its caches and
 * loads files reflection-only, optionally in a temporary AppDomain. It recursively builds
 * Dependency nodes, records every referrer of each version, and wraps the root plus
 * version-conflict messages in a DependencyCollection. That collection flattens and orders the
 * graph and gathers errors. GenerateOutput and GenerateInterop then read node paths and resources,
 * so they need a result whose Root is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MideVioronics.TinyCLR.VisualStudio.ProjectSystem.Extensions;

namespace MideVioronics.TinyCLR.VisualStudio.ProjectSystem
{
    public class DependencyResolver
    {
        /// <summary>
        /// Maps an assembly's simple name to a candidate file, and that file is used only when its
        /// version matches exactly.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> hintPaths;

        /// <summary>
        /// When the caller passes null, this holds the distinct folders of the hint paths:
        /// "lib\A.dll" and "lib\B.dll" give the single folder "lib".
        /// </summary>
        private readonly IReadOnlyList<string> searchFolders;

        /// <summary>
        /// Holds the first node resolved for each name-plus-culture key, so the same assembly
        /// reached by many references becomes one shared node.
        /// </summary>
        private readonly Dictionary<string, Dependency> found;

        // mscorlib version of the device. When the project references a different
        // mscorlib but a local assembly of this version exists, that one is used.
        private readonly Version deviceCorlibVersion;

        public DependencyResolver(IReadOnlyDictionary<string, string> hintPaths, IReadOnlyList<string> searchFolders, Version deviceCorlibVersion = null)
        {
            this.hintPaths = hintPaths ?? new Dictionary<string, string>();
            this.searchFolders = (searchFolders ?? this.hintPaths.Select(p => Path.GetDirectoryName(p.Value))).Distinct().ToList();

            this.found = new Dictionary<string, Dependency>();
            this.deviceCorlibVersion = deviceCorlibVersion;
        }

        private string FindAssembly(AssemblyName name)
        {
            // .NET and C# projects can have assembly reference in 
            // dll or exe extension, but with the same assembly name
            // So strict search should be done, before checking .exe
            return FindAssembly(name, "dll") ?? FindAssembly(name, "exe");
        }

        /// <summary>
        /// A name with no hint path passes null, which leaves only the folder search.
        /// </summary>
        private string FindAssembly(AssemblyName name, string extension)
        {
            string hintPath;
            return FindAssembly(name, extension, hintPaths.TryGetValue(name.Name, out hintPath) ? hintPath : null);
        }

        /// <summary>
        /// A hint path wins outright when its file exists with the requested version. Otherwise
        /// every search folder is probed.
        /// </summary>
        private string FindAssembly(AssemblyName name, string extension, string hintPath)
        {
            // Strict hint-path check
            if (hintPath != null && File.Exists(hintPath) && AssemblyName.GetAssemblyName(hintPath).Version == name.Version)
            {
                return hintPath;
            }

            // An empty culture is skipped by Path.Combine, so "Foo" gives folder\Foo.dll and
            // culture "de" gives folder\de\Foo.dll. Only exact version matches count. Among them,
            // a path equal to the hint path comes first, then the newest file.
            return (from f in this.searchFolders.Select(f => Path.Combine(f, name.CultureName, $"{name.Name}.{extension}"))
                    where File.Exists(f) && AssemblyName.GetAssemblyName(f).Version == name.Version
                    orderby f == hintPath descending, File.GetLastWriteTimeUtc(f) descending
                    select f).FirstOrDefault();
        }

        /// <summary>
        /// Returns one node per reference. Satellites get their resources, while ordinary
        /// assemblies also get their references and satellites resolved recursively. Failures are
        /// stored in the node's Errors and are not thrown.
        /// </summary>
        private Dependency Resolve(AssemblyName assemblyName, bool isSatellite, string referrerName)
        {
            // Prefer the device's mscorlib version over the project's reference
            // when an assembly of that version is available locally.
            if (assemblyName.Name == "mscorlib" && this.deviceCorlibVersion != null && assemblyName.Version != this.deviceCorlibVersion)
            {
                var alternate = (AssemblyName)assemblyName.Clone();
                alternate.Version = this.deviceCorlibVersion;

                if (this.FindAssembly(alternate) != null)
                {
                    assemblyName = alternate;
                }
            }

            // Satellites share the simple name but differ by culture: "Foo" plus "de" gives
            // "Foode", and a neutral culture gives "Foo".
            var assemblyKey = assemblyName.Name + assemblyName.CultureName;

            // Record every version referencer per assembly (regardless of dedup below), so a single
            // build can cover all versions of a version conflict and report every problem at once.
            if (referrerName != null)
            {
                if (!this.referencers.TryGetValue(assemblyKey, out var tracker))
                {
                    this.referencers[assemblyKey] = tracker = new ConflictTracker(assemblyName.Name);
                }

                if (!tracker.ByVersion.TryGetValue(assemblyName.Version, out var referrers))
                {
                    tracker.ByVersion[assemblyName.Version] = referrers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                referrers.Add(referrerName);
            }

            // When the key is already mapped to another version, this new node is not stored. It
            // is resolved on its own and returned, and the conflict shows up through referencers.
            var dependency = new Dependency(assemblyName);

            if (this.found.TryGetValue(assemblyKey, out var existing))
            {
                if (existing.Name.Version == assemblyName.Version)
                {
                    return existing;
                }
            }
            else
            {
                // The node is stored before its references are walked, so a reference back to this
                // key with the same version returns this instance instead of recursing again.
                this.found.Add(assemblyKey, dependency);
            }

            // Prefer the reference's code base, when set, before falling back
            // to the name + version search.
            var assemblyFile = assemblyName.EscapedCodeBase != null ? new Uri(assemblyName.EscapedCodeBase).LocalPath : this.FindAssembly(assemblyName);

            // A null path means neither the code base nor the search gave a file, so the node
            // keeps a null Path and a "cannot be found" error.
            if (assemblyFile != null)
            {
                try
                {
                    dependency.Path = assemblyFile;
                    dependency.ManifestResourceStreams.Add(this.assemblyLoader.GetResources(assemblyFile));

                    if (!isSatellite)
                    {
                        // Each reference is resolved with this assembly's simple name as referrer,
                        // which feeds the conflict report.
                        dependency.Dependencies.Add(this.assemblyLoader.GetReferences(assemblyFile).Select(r => this.Resolve(r, false, dependency.Name.Name)));

                        // Probes every subfolder of the search folders and of the assembly's own
                        // folder for a matching .resources.dll, e.g. Foo.dll gives
                        // de\Foo.resources.dll. A file is kept only when its culture equals its
                        // folder name. It is resolved as a satellite, so its references are not
                        // followed, and Distinct drops the same node found twice.
                        dependency.Satellites.Add((from d in this.searchFolders.Union(new[] { Path.GetDirectoryName(assemblyFile) }).SelectMany(f => Directory.GetDirectories(f))
                                                   let resources = Path.Combine(d, Path.ChangeExtension(Path.GetFileName(assemblyFile), ".resources.dll"))
                                                   where File.Exists(resources)
                                                   select new
                                                   {
                                                       Assembly = AssemblyName.GetAssemblyName(resources),
                                                       CultureName = Path.GetFileName(Path.GetDirectoryName(resources))
                                                   } into f
                                                   where f.Assembly.CultureName == f.CultureName
                                                   select this.Resolve(f.Assembly, true, dependency.Name.Name)).Distinct());
                    }
                }
                catch
                {
                    // The assembly is kept, with the failure recorded as its error.
                    dependency.Errors.Add($"The assembly '{assemblyName}' cannot be loaded.");
                }
            }
            else
            {
                dependency.Errors.Add($"The assembly '{assemblyName}' cannot be found.");
            }

            return dependency;
        }

        /// <summary>
        /// A missing entry file yields a collection with a single error and no root.
        /// </summary>
        public DependencyCollection Resolve(string entryAssembly, bool useAppDomain)
        {
            if (!File.Exists(entryAssembly))
            {
                return new DependencyCollection("The entry assembly cannot be found.");
            }

            // Clearing both caches lets one resolver instance serve repeated calls without
            // carrying over earlier results.
            this.found.Clear();
            this.referencers.Clear();

            if (useAppDomain)
            {
                // Create a new appdomain, ie. find the system's assemblies
                this.assemblyLoaderAppDomain = AppDomain.CreateDomain("AssemblyResolution", AppDomain.CurrentDomain.Evidence, AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath, false);
                // The loader lives in the new domain and is reached through a proxy, so the
                // reflection-only loads stay in that domain.
                this.assemblyLoader = (AssemblyLoader)this.assemblyLoaderAppDomain.CreateInstanceAndUnwrap(typeof(AssemblyLoader).Assembly.FullName, typeof(AssemblyLoader).FullName);
            }
            else
            {
                this.assemblyLoader = new AssemblyLoader();
            }

            try
            {
                // The entry assembly has no referrer, so it is never counted in conflict reports.
                // Conflicts are built after the whole walk so that every referrer is known.
                return new DependencyCollection(this.Resolve(AssemblyName.GetAssemblyName(entryAssembly), false, null), this.BuildConflictErrors());
            }
            finally
            {
                // Unload the assembly loader's appdomain
                if (useAppDomain)
                {
                    // This runs in finally, so the temporary domain and its loaded assemblies are
                    // dropped even when resolution throws.
                    AppDomain.Unload(this.assemblyLoaderAppDomain);
                }
            }
        }

        private IEnumerable<string> BuildConflictErrors()
        {
            var errors = new List<string>();

            foreach (var conflict in this.referencers.Values.Where(t => t.ByVersion.Count > 1))
            {
                var message = new StringBuilder();

                message.Append($"Version conflict: '{conflict.Name}' is referenced with different versions -");

                foreach (var reference in conflict.ByVersion.Keys.OrderByDescending(v => v))
                {
                    message.Append($"\r\n    {reference}  <-  {string.Join(", ", conflict.ByVersion[reference])}");
                }

                message.Append("\r\nMake all projects use one version (for MideVioronics.TinyCLR.* assemblies, the same NuGet package version), then rebuild.");

                errors.Add(message.ToString());
            }

            return errors;
        }

        /// <summary>
        /// Both loader fields are replaced on each public Resolve call.
        /// </summary>
        private AppDomain assemblyLoaderAppDomain;

        private AssemblyLoader assemblyLoader;

        // Every version referencer per assembly, recorded even for dependency subtrees that are
        // deduplicated away, so a single build can cover all versions of a conflict and report them together.
        private readonly Dictionary<string, ConflictTracker> referencers = new Dictionary<string, ConflictTracker>();

        /// <summary>
        /// Per name-plus-culture key, maps each requested version to its referrer names. These are
        /// sorted and de-duplicated without regard to case.
        /// </summary>
        private class ConflictTracker
        {
            public ConflictTracker(string name)
            {
                this.Name = name;
            }

            public string Name { get; }

            public Dictionary<Version, SortedSet<string>> ByVersion { get; } = new Dictionary<Version, SortedSet<string>>();
        }

        /// <summary>
        /// Derives from MarshalByRefObject so it can be created in another AppDomain and called
        /// through a proxy.
        /// </summary>
        private class AssemblyLoader : MarshalByRefObject
        {
            private readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

            /// <summary>
            /// Caches by path, so each file is loaded once for the lifetime of this loader.
            /// </summary>
            private Assembly Get(string path)
            {
                return this.loaded.ContainsKey(path) ? this.loaded[path] : (this.loaded[path] = Assembly.ReflectionOnlyLoadFrom(path));
            }

            // A runtime may hand back its own corlib for a device's mscorlib file (Mono does): that one's
            // references and resources are not the file's, so none are taken from it.
            private bool IsFile(string path)
            {
                return this.Get(path).FullName == AssemblyName.GetAssemblyName(path).FullName;
            }

            public AssemblyName[] GetReferences(string path)
            {
                return this.IsFile(path) ? this.Get(path).GetReferencedAssemblies() : new AssemblyName[0];
            }

            public IDictionary<string, byte[]> GetResources(string path)
            {
                return this.IsFile(path) ? this.Get(path).GetManifestResources() : new Dictionary<string, byte[]>();
            }
        }
    }

    public class DependencyCollection
    {
        /// <summary>
        /// Builds a failed result with no root, no dependencies and the given message as its only
        /// error.
        /// </summary>
        public DependencyCollection(string error)
        {
            this.Dependencies = Enumerable.Empty<Dependency>();
            this.Root = null;

            this.Errors = new[] { error };
        }

        public DependencyCollection(Dependency root, IEnumerable<string> extraErrors = null)
        {
            // Ordering puts the root first, then names not starting with "MideVioronics", then
            // those that do, each group by full name. Distinct works on node identity, which the
            // shared nodes from resolution make meaningful.
            this.Dependencies = CollectDependencies(root).Distinct().OrderBy(d => d != root).ThenBy(d => d.Name.Name.StartsWith("MideVioronics")).ThenBy(d => d.Name.FullName).ToList();
            this.Root = root;

            // Gathers node errors from the Dependencies list, which does not include satellites,
            // then appends the extra conflict errors.
            var errors = this.Dependencies.Where(d => d.Errors.Any()).SelectMany(d => d.Errors).ToList();

            if (extraErrors != null)
            {
                errors.AddRange(extraErrors);
            }

            this.Errors = errors;
        }

        public bool Success => !this.Errors.Any();

        public IEnumerable<string> Errors { get; }

        public IEnumerable<Dependency> Dependencies { get; }

        public Dependency Root { get; }

        /// <summary>
        /// Returns every line the processor printed across all runs, not only the error lines.
        /// </summary>
        public IReadOnlyList<string> GenerateOutput(bool generateBigEndian, string outputFolder)
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            var errors = new List<string>();

            GenerateOutput(generateBigEndian, outputFolder, Root, new HashSet<string>(), errors);

            return errors;
        }

        /// <summary>
        /// Rebuilds root's .pe only when it is missing or older than root, its direct dependencies
        /// or its satellites. For example, a dependency written after Foo.pe triggers a rebuild of
        /// Foo.pe. It then recurses into the dependencies.
        /// </summary>
        private static void GenerateOutput(bool generateBigEndian, string outputFolder, Dependency root, HashSet<string> generated, List<string> errors)
        {
            var inputs = new List<string>() { root.Path };

            inputs.Add(root.Dependencies.Select(d => d.Path));
            inputs.Add(root.Satellites.Select(d => d.Path));

            // This sequence is lazy, so the file times are read only by the check below.
            var lastInputUpdate = inputs.Select(i => File.GetLastWriteTimeUtc(i));

            // For example, root at bin\Foo.dll gives outputFolder\Foo.pe.
            var output = Path.Combine(outputFolder, Path.GetFileName(Path.ChangeExtension(root.Path, "pe")));

            bool outputExists = File.Exists(output);

            DateTime lastOutputWriteTime = outputExists ? File.GetLastWriteTimeUtc(output) : default;

            if (!outputExists || lastInputUpdate.Any(i => i > lastOutputWriteTime))
            {
                var arguments = new Debugger.CommandLineBuilder();

                foreach (var d in root.Dependencies)
                {
                    // Only direct dependencies are passed as load hints.
                    arguments.AddArguments("-loadHints", d.Name.Name, d.Path);
                }

                arguments.AddArguments("-endian", generateBigEndian ? "be" : "le");
                arguments.AddArguments("-parse", root.Path);
                arguments.AddArguments("-minimize");

                var resourceAssemblies = new List<Dependency> { root };

                resourceAssemblies.Add(root.Satellites);

                var resourcesByAssembly = resourceAssemblies.ToDictionary(r => r.Path, r => r.ManifestResourceStreams);

                if (resourcesByAssembly.Any())
                {
                    var resourceConverter = new ProcessResourceFiles();

                    foreach (var assembly in resourcesByAssembly)
                    {
                        var assemblyLastUpdate = File.GetLastWriteTimeUtc(assembly.Key);

                        foreach (var resources in assembly.Value)
                        {
                            var target = Path.Combine(outputFolder, Path.ChangeExtension(resources.Key, ".tinyresources"));

                            // Each resource, e.g. "Foo.Strings.resources", becomes
                            // outputFolder\Foo.Strings.tinyresources. It is reconverted when that
                            // file is missing or older than its owning assembly, and it is always
                            // imported.
                            if (!File.Exists(target) || assemblyLastUpdate > File.GetLastWriteTimeUtc(target))
                            {
                                resourceConverter.Run(resources.Value, target);
                            }

                            arguments.AddArguments("-importResource", target);
                        }
                    }
                }

                arguments.AddArguments("-compile", output);

                var processInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MideVioronics.TinyCLR.MetadataProcessor.exe"), arguments.ToString());

                processInfo.CreateNoWindow = true;
                processInfo.RedirectStandardOutput = true;
                processInfo.UseShellExecute = false;

                using (var process = System.Diagnostics.Process.Start(processInfo))
                {
                    var outputLines = process.StandardOutput.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                    errors.AddRange(outputLines);

                    // Any line containing "error" ends this branch before the wait and before root
                    // is marked as generated, so root's dependencies are not processed in this
                    // call.
                    if (outputLines.Any(s => s.Contains("error")))
                    {
                        return;
                    }

                    process.WaitForExit();
                }
            }

            generated.Add(root.Path);

            // Only Dependencies are walked, because satellites have no .pe of their own and their
            // resources were imported with root. The generated set stops a path from being built
            // twice in one call.
            foreach (var dependency in root.Dependencies)
            {
                if (!generated.Contains(dependency.Path))
                {
                    GenerateOutput(generateBigEndian, outputFolder, dependency, generated, errors);
                }
            }
        }

        /// <summary>
        /// Loads the .pe of every dependency from peFolder by file name, e.g. Foo.dll gives
        /// peFolder\Foo.pe. It asks the processor to resolve them and write a skeleton named after
        /// the root into outputFolder, with the legacy flag sent as TRUE or FALSE.
        /// </summary>
        public void GenerateInterop(string peFolder, string outputFolder, bool useLegacy)
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            var arguments = new Debugger.CommandLineBuilder();

            foreach (var d in this.Dependencies)
            {
                arguments.AddArguments("-load", Path.Combine(peFolder, Path.GetFileNameWithoutExtension(d.Path) + ".pe"));
            }

            arguments.AddArguments("-resolve");
            arguments.AddArguments("-generate_skeleton", Path.Combine(outputFolder, this.Root.Name.Name), this.Root.Name.Name, this.Root.Name.Name, useLegacy ? "TRUE" : "FALSE");

            var processInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MideVioronics.TinyCLR.MetadataProcessor.exe"), arguments.ToString());

            processInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            using (var process = System.Diagnostics.Process.Start(processInfo))
            {
                // The processor's output is not captured here. This only waits for the process to
                // finish.
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Walks depth-first with each node before its dependencies, skipping satellites. A node
        /// shared by several parents is yielded once per path, which is why the caller applies
        /// Distinct.
        /// </summary>
        private static IEnumerable<Dependency> CollectDependencies(Dependency dependency)
        {
            yield return dependency;

            foreach (var d in dependency.Dependencies.SelectMany(d => CollectDependencies(d)))
            {
                yield return d;
            }
        }
    }

    /// <summary>
    /// A node in the resolved graph. Path stays null when no file was found, and Errors holds that
    /// node's own failures.
    /// </summary>
    public class Dependency
    {
        public Dependency(AssemblyName name)
        {
            this.Name = name;
        }

        public AssemblyName Name { get; }

        public string Path { get; set; }

        public IDictionary<string, byte[]> ManifestResourceStreams { get; } = new Dictionary<string, byte[]>();

        public IList<Dependency> Dependencies { get; } = new List<Dependency>();

        public IList<Dependency> Satellites { get; } = new List<Dependency>();

        public IList<string> Errors { get; } = new List<string>();

        public override string ToString()
        {
            return this.Name.ToString();
        }
    }
}
