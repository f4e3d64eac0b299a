/*
 * Finds the folders that hold descriptor files, relative to where the assembly containing
 * LinkerOptions is loaded from. RootDirectory is two levels above that folder, with Default and
 * Aggressive subfolders. DirectoriesFor picks one of these and yields its more specific subfolders
 * first, then the folder itself.
 */
using System.Collections.Generic;
using System.Reflection;
using Unity.IL2CPP.Common.Profiles;
using Mono.Linker;
using NiceIO;

namespace AlreTro
{
    public static class DescriptorDirectoryUtils
    {
        public const string RootDirectoryName = "LinkerDescriptors";
        public const string DefaultDirectoryName = "Default";
        public const string AggressiveDirectoryName = "Aggressive";
        public const string MonoDirectoryName = "mono";
        public const string Net20DirectoryName = "20";
        public const string Net45DirectoryName = "45";

        static NPath LinkerExecutableDirectory
        {
            get
            {
                // CodeBase is a URI. A '#' in the path is read as a fragment and dropped from
                // LocalPath, so the unescaped fragment is appended back to rebuild the full file
                // path before taking its parent folder.
                var linkerUri = new System.Uri(typeof(LinkerOptions).Assembly.CodeBase);
                var linkerAssemblyPath = linkerUri.LocalPath;
                linkerAssemblyPath = linkerAssemblyPath + System.Uri.UnescapeDataString(linkerUri.Fragment);
                return linkerAssemblyPath.ToNPath().Parent;
            }
        }

        public static NPath RootDirectory
        {
            // Example: with the assembly in X/a/b/, this gives X/LinkerDescriptors.
            get { return LinkerExecutableDirectory.Parent.Parent.Combine(RootDirectoryName); }
        }

        static NPath DefaultDirectory
        {
            get { return RootDirectory.Combine(DefaultDirectoryName); }
        }

        static NPath AggressiveDirectory
        {
            get { return RootDirectory.Combine(AggressiveDirectoryName); }
        }

        public static NPath BaseDirectoryFor(bool aggressive)
        {
            return aggressive ? AggressiveDirectory : DefaultDirectory;
        }

        /// <summary>
        /// The result is lazy, so the existence checks run during enumeration. Example: Mono
        /// runtime, a new-mono profile and aggressive, with both subfolders present, yields
        /// Aggressive/mono, then Aggressive/45, then Aggressive.
        /// </summary>
        public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, bool aggressive)
        {
            var baseDirectory = aggressive ? AggressiveDirectory : DefaultDirectory;

            if (DotnetRuntime.Mono == runtime)
            {
                if (baseDirectory.Combine(MonoDirectoryName).DirectoryExists())
                    yield return baseDirectory.Combine(MonoDirectoryName);
            }

            if (profile.IsProfileForNewMono && baseDirectory.Combine(Net45DirectoryName).DirectoryExists())
                yield return baseDirectory.Combine(Net45DirectoryName);

            if (!profile.IsProfileForNewMono && baseDirectory.Combine(Net20DirectoryName).DirectoryExists())
                yield return baseDirectory.Combine(Net20DirectoryName);

            // The base folder is yielded even when it does not exist, so the sequence always has
            // at least one entry.
            yield return baseDirectory;
        }
    }
}
