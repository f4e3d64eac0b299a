/*
 * Resolves assemblies by probing a list of directories for files named after the assembly. All
 * Resolve overloads funnel into the name-and-parameters overload. That overload searches the
 * directories, then asks the ResolveFailure handlers, and otherwise throws
 * AssemblyResolutionException. The ReaderParameters property is the default used when a caller
 * supplies none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
    public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
    {
        internal ReaderParameters ReaderParameters { get; set; }

        public virtual AssemblyDefinition Resolve(string fullName)
        {
            return Resolve(fullName, new ReaderParameters());
        }

        public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
        {
            if (fullName == null)
                throw new ArgumentNullException("fullName");

            return Resolve(AssemblyNameReference.Parse(fullName), parameters);
        }

        public event AssemblyResolveEventHandler ResolveFailure;

        /// <summary>
        /// Sets this resolver on the parameters if none is set, so references found while reading
        /// the module resolve through the same directories. This mutates the caller's parameters
        /// object.
        /// </summary>
        AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
        {
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule(file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, ReaderParameters ?? new ReaderParameters());
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            if (parameters == null)
                parameters = ReaderParameters ?? new ReaderParameters();

            var assembly = SearchDirectory(name, GetSearchDirectories(), parameters);
            if (assembly != null)
                return assembly;

            // With several handlers attached, invoking the event returns only the last handler's
            // result.
            if (ResolveFailure != null)
            {
                assembly = ResolveFailure(this, name);

                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException(name);
        }
        
        

        /// <summary>
        /// Directories are tried in order, and both extensions are tried within each directory
        /// before moving on. Example: for Foo with folders A and B, it probes A/Foo.exe, A/Foo.dll,
        /// B/Foo.exe, then B/Foo.dll. A Windows Runtime name uses .winmd in place of .exe.
        /// </summary>
        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    string file = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(file))
                        continue;
                    try
                    {
                        return GetAssembly(file, parameters);
                    }
                    catch (System.BadImageFormatException)
                    {
                        // A file that is not a valid image is skipped, so a later extension or
                        // directory can still match.
                        continue;
                    }
                }
            }

            // Null means nothing matched, which the caller then passes on to ResolveFailure.
            return null;
        }
    }
}
