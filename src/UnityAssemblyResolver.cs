/*
 * Resolver that caches assemblies by simple name and starts with "." and "bin" removed from the
 * search folders. Caching an assembly also adds its folder to the search list, so its neighbours
 * resolve later. When IgnoreUnresolved is set, failed names are remembered and return null rather
 * than throwing.
 */
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;
using System.IO;
using System.Linq;

namespace AlreTro
{
    public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver
    {
        HashSet<string> _unresolvedAssemblies;

        public UnityAssemblyResolver()
        {
            RemoveSearchDirectory(".");
            RemoveSearchDirectory("bin");
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            AssemblyDefinition assembly;
            // The cache is keyed by simple name, so a request for another version of a cached name
            // gets the cached assembly.
            if (AssemblyCache.TryGetValue(name.Name, out assembly))
                return assembly;
            // A name that failed before returns null without probing the folders again.
            if (_unresolvedAssemblies != null && _unresolvedAssemblies.Contains(name.Name))
                return null;
            try
            {
                assembly = base.Resolve(name, parameters);
                AssemblyCache.Add(name.Name, assembly);
                return assembly;
            }
            catch (AssemblyResolutionException)
            {
                // Without IgnoreUnresolved the resolution error propagates and nothing is
                // recorded.
                if (!IgnoreUnresolved)
                    throw;
                if (_unresolvedAssemblies == null)
                    _unresolvedAssemblies = new HashSet<string>();
                _unresolvedAssemblies.Add(name.Name);
                return null;
            }
        }

        /// <summary>
        /// The first assembly cached under a name wins; later ones with the same name get that
        /// instance back, and their folder is not added.
        /// </summary>
        public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            AssemblyDefinition cachedAssembly;
            if (AssemblyCache.TryGetValue(assembly.Name.Name, out cachedAssembly))
                return cachedAssembly;
            AssemblyCache.Add(assembly.Name.Name, assembly);
            AddSearchDirectory(Path.GetDirectoryName(assembly.MainModule.FileName));
            return assembly;
        }

        public bool IsAssemblyCached(AssemblyNameReference assemblyName)
        {
            return AssemblyCache.ContainsKey(assemblyName.Name);
        }

        IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
        {
            // Adapts the base resolver's string paths to NPath for the IL2CPP interface.
            return GetSearchDirectories().Select(d => new NPath(d));
        }

        public AssemblyNameReference ResolveName(AssemblyNameReference name)
        {
            // Windows Runtime names are returned as given, without resolving them. An assembly that
            // is not found while unresolved assemblies are ignored gives null.
            if (name.IsWindowsRuntime)
                return name;

            // Returns the found assembly's own name, so its version and key come from the file
            // rather than the request.
            return Resolve(name)?.Name;
        }

    }
}
