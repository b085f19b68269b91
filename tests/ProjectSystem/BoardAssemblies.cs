/*
 * Compiles tiny assemblies by running mcs, found on PATH, with no standard library. Mscorlib
 * builds a minimal mscorlib from CorlibSource, and Compile builds any other library against given
 * references such as that mscorlib.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MideVioronics.TinyCLR.Tests.ProjectSystem
{
    // Makes the tiny assemblies a board app references (a device mscorlib and libraries on it) with Mono's C# compiler.
    internal static class BoardAssemblies
    {
        /// <summary>
        /// These are the core types the compiler looks up for built-in keywords, arrays, delegates,
        /// params and out, plus AssemblyVersionAttribute, which Compile puts on every assembly it
        /// builds.
        /// </summary>
        private const string CorlibSource = @"
namespace System {
  public class Object { } public abstract class ValueType { } public abstract class Enum : ValueType { }
  public struct Void { } public struct Boolean { } public struct Char { } public struct SByte { } public struct Byte { }
  public struct Int16 { } public struct UInt16 { } public struct Int32 { } public struct UInt32 { } public struct Int64 { } public struct UInt64 { }
  public struct Single { } public struct Double { } public struct Decimal { } public struct IntPtr { } public struct UIntPtr { }
  public struct RuntimeFieldHandle { } public struct RuntimeTypeHandle { }
  public sealed class String { } public abstract class Array { } public abstract class Type { } public class Exception { }
  public abstract class Delegate { } public abstract class MulticastDelegate : Delegate { } public interface IDisposable { }
  public abstract class Attribute { } public sealed class ParamArrayAttribute : Attribute { }
}
namespace System.Collections { public interface IEnumerable { } public interface IEnumerator { } }
namespace System.Runtime.InteropServices { public sealed class OutAttribute : System.Attribute { } }
namespace System.Reflection { public sealed class AssemblyVersionAttribute : System.Attribute { public AssemblyVersionAttribute(string version) { } } }";

        public static string Mscorlib(string folder, string version)
        {
            return Compile(folder, "mscorlib", version, CorlibSource);
        }

        public static string Compile(string folder, string name, string version, string source, params string[] references)
        {
            Directory.CreateDirectory(folder);

            var sourceFile = Path.Combine(folder, name + ".cs");
            var output = Path.Combine(folder, name + ".dll");

            // The version attribute is prepended to the source, so each output carries the
            // requested assembly version.
            File.WriteAllText(sourceFile, $"[assembly: System.Reflection.AssemblyVersion(\"{version}\")]\n{source}");

            // Each reference becomes a quoted -r: option, and the output and source paths are
            // quoted so folders with spaces work.
            var info = new ProcessStartInfo("mcs", $"-nostdlib -target:library -out:\"{output}\" \"{sourceFile}\"" + string.Concat(references.Select(r => $" -r:\"{r}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            using (var process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // compiler.
                var log = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    // A failed compile throws with what mcs printed to standard output and leaves
                    // the source file in place.
                    throw new IOException(log);
                }
            }

            File.Delete(sourceFile);
            return output;
        }
    }
}
