// Stands in for the board maker's metadata tool, MideVioronics.TinyCLR.MetadataProcessor.exe, which turns a built
// assembly into the .pe file a board loads. This one writes the stand-in .pe that the simulated board reads:
// the 4 ASCII bytes "TPE1", then, written with BinaryWriter: string assembly name, string version ("a.b.c.d"),
// int32 count of imported resources, then for each: string resource file name, int32 length, bytes.
// The assembly's name and version are read from its metadata (it is never executed). Errors are printed on
// standard output, one a line, each holding the word "error"; nothing is printed when all went well.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MideVioronics.TinyCLR.MetadataProcessor
{
    /// <summary>
    /// Handles the options strictly left to right, each acting at once on what earlier ones left
    /// behind. -parse records an assembly's identity, and a later -compile writes it out with the
    /// resources imported before that -compile. -load collects .pe files, -resolve refuses
    /// duplicate names among them, and -generate_skeleton then writes a C header for one of them.
    /// An option out of order, or one short of arguments, stops the run with an error.
    /// </summary>
    internal static class Program
    {
        private static readonly byte[] PeMagic = Encoding.ASCII.GetBytes("TPE1");

        // What ProcessResourceFiles writes at the start of a .tinyresources file.
        private static readonly byte[] ResourcesMagic = Encoding.ASCII.GetBytes("TRES");

        private static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        private static void Run(string[] args)
        {
            var resources = new List<KeyValuePair<string, byte[]>>();
            var loaded = new List<PeFile>();
            AssemblyName parsed = null;
            var resolved = false;

            for (var i = 0; i < args.Length; i++)
            {
                var option = args[i];

                string Next()
                {
                    if (++i >= args.Length)
                    {
                        throw new ArgumentException($"the option '{option}' needs more arguments.");
                    }

                    return args[i];
                }

                switch (option.ToLowerInvariant())
                {
                    case "-loadhints":
                        var hintName = Next();
                        var hintPath = Next();
                        if (!string.Equals(AssemblyName.GetAssemblyName(hintPath).Name, hintName, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException($"the hint for '{hintName}' names another assembly, '{hintPath}'.");
                        }

                        break;

                    case "-endian":
                        var endian = Next();
                        if (endian != "le" && endian != "be")
                        {
                            throw new ArgumentException($"unknown endianness '{endian}' (le or be).");
                        }

                        break;

                    case "-parse":
                        var assembly = Next();
                        parsed = AssemblyName.GetAssemblyName(assembly);
                        break;

                    case "-minimize":
                        // The stand-in .pe holds only the assembly's identity and resources: nothing to drop.
                        break;

                    case "-importresource":
                        var resourceFile = Next();
                        var data = File.ReadAllBytes(resourceFile);
                        if (!StartsWith(data, ResourcesMagic))
                        {
                            throw new InvalidDataException($"'{resourceFile}' is not a .tinyresources file.");
                        }

                        resources.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(resourceFile), data));
                        break;

                    case "-compile":
                        var output = Next();
                        if (parsed == null)
                        {
                            throw new InvalidOperationException("-compile needs an assembly given by -parse first.");
                        }

                        WritePe(output, parsed, resources);
                        break;

                    case "-load":
                        loaded.Add(ReadPe(Next()));
                        break;

                    case "-resolve":
                        var duplicate = loaded.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
                        if (duplicate != null)
                        {
                            throw new InvalidOperationException($"the assembly '{duplicate.Key}' is loaded more than once.");
                        }

                        resolved = true;
                        break;

                    case "-generate_skeleton":
                        var prefix = Next();
                        var name = Next();
                        var project = Next();
                        var legacy = Next();
                        if (!resolved)
                        {
                            throw new InvalidOperationException("-generate_skeleton needs -resolve first.");
                        }

                        var pe = loaded.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (pe == null)
                        {
                            throw new InvalidOperationException($"the assembly '{name}' was not loaded.");
                        }

                        WriteSkeleton(prefix + ".h", pe, project, string.Equals(legacy, "TRUE", StringComparison.OrdinalIgnoreCase));
                        break;

                    default:
                        throw new ArgumentException($"unknown option '{option}'.");
                }
            }
        }

        private static bool StartsWith(byte[] data, byte[] magic)
        {
            return data.Length >= magic.Length && data.Take(magic.Length).SequenceEqual(magic);
        }

        private static void WritePe(string path, AssemblyName assembly, IEnumerable<KeyValuePair<string, byte[]>> resources)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);

            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(PeMagic);
                writer.Write(assembly.Name);
                writer.Write(assembly.Version.ToString(4));
                writer.Write(resources.Count());

                foreach (var resource in resources)
                {
                    writer.Write(resource.Key);
                    writer.Write(resource.Value.Length);
                    writer.Write(resource.Value);
                }
            }
        }

        private static PeFile ReadPe(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (!StartsWith(reader.ReadBytes(PeMagic.Length), PeMagic))
                {
                    throw new InvalidDataException($"'{path}' is not a .pe file.");
                }

                var pe = new PeFile { Name = reader.ReadString(), Version = reader.ReadString() };

                for (var count = reader.ReadInt32(); count > 0; count--)
                {
                    pe.Resources.Add(reader.ReadString());
                    reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
                }

                return pe;
            }
        }

        // The interop skeleton names the assembly that native code is written for. The stand-in .pe keeps no
        // method table, so the header carries the assembly's identity and its resources only.
        private static void WriteSkeleton(string path, PeFile pe, string project, bool legacy)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

            var symbol = new string(pe.Name.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_').ToArray());
            var text = new StringBuilder()
                .AppendLine($"// Interop skeleton of {pe.Name} {pe.Version} for the project {project}{(legacy ? " (legacy layout)" : "")}.")
                .AppendLine("#pragma once")
                .AppendLine($"#define {symbol}_ASSEMBLY_NAME \"{pe.Name}\"")
                .AppendLine($"#define {symbol}_ASSEMBLY_VERSION \"{pe.Version}\"");

            foreach (var resource in pe.Resources)
            {
                text.AppendLine($"// resource: {resource}");
            }

            File.WriteAllText(path, text.ToString());
        }

        private sealed class PeFile
        {
            public string Name;

            public string Version;

            public List<string> Resources = new List<string>();
        }
    }
}
