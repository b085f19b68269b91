/*
 * Reads every embedded manifest resource of an assembly fully into memory, as a dictionary keyed
 * by resource name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MideVioronics.TinyCLR.VisualStudio.ProjectSystem.Extensions
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Each resource's bytes come from StreamExtensions.ToArray, which reads the stream to its
        /// end.
        /// </summary>
        public static IDictionary<string, byte[]> GetManifestResources(this Assembly self) => self.GetManifestResourceNames().ToDictionary(r => r, r => self.GetManifestResourceStream(r).ToArray());
    }
}
