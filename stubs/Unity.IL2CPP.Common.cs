// Stand-in for the Unity.IL2CPP.Common library: class library profiles, runtimes, architectures and
// platforms by name, the resolver interface and the Cecil extension methods the tool calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    /// <summary>
    /// Profiles, architectures and platforms are looked up by name. Profile.GetRuntimeProfile
    /// matches one of three fixed profiles exactly, while OptionsHelpers.CreateInstanceWithName
    /// builds every concrete type assignable to the base type in its assembly and matches ignoring
    /// case. On a miss, both throw ArgumentException listing the known names. Every profile reports
    /// one search directory, the folder holding the running runtime's class library.
    /// </summary>
    public enum DotnetRuntime
    {
        Undefined,
        Mono,
        Il2Cpp
    }

    public class RuntimeProfile
    {
        public RuntimeProfile(string name, bool isProfileForNewMono)
        {
            Name = name;
            IsProfileForNewMono = isProfileForNewMono;
        }

        public string Name { get; }
        public bool IsProfileForNewMono { get; }

        /// <summary>The folder of the running runtime's class library.</summary>
        public IEnumerable<NPath> SearchDirectories => new[] { Path.GetDirectoryName(typeof(object).Assembly.Location).ToNPath() };

        public override string ToString() => Name;
    }

    public class UnityAotProfile : RuntimeProfile
    {
        public UnityAotProfile() : base("unityaot", true)
        {
        }
    }

    public static class Profile
    {
        static readonly RuntimeProfile[] Known = { new RuntimeProfile("unity", false), new RuntimeProfile("unityjit", true), new UnityAotProfile() };

        public static RuntimeProfile GetRuntimeProfile(string name)
        {
            return Known.FirstOrDefault(p => p.Name == name)
                ?? throw new ArgumentException($"Unknown profile `{name}`. Known profiles: {string.Join(", ", Known.Select(p => p.Name))}");
        }
    }
}

namespace Unity.IL2CPP.Common
{
    public abstract class Architecture
    {
        public abstract string Name { get; }
    }

    public class x86Architecture : Architecture { public override string Name => "x86"; }
    public class x64Architecture : Architecture { public override string Name => "x64"; }
    public class ARMv7Architecture : Architecture { public override string Name => "ARMv7"; }
    public class ARM64Architecture : Architecture { public override string Name => "ARM64"; }

    public abstract class RuntimePlatform
    {
        public abstract string Name { get; }
        public virtual bool SupportsCom => false;
    }

    public class WindowsRuntimePlatform : RuntimePlatform
    {
        public override string Name => "Windows";
        public override bool SupportsCom => true;
    }

    public class AndroidRuntimePlatform : RuntimePlatform { public override string Name => "Android"; }
    public class LinuxRuntimePlatform : RuntimePlatform { public override string Name => "Linux"; }
    public class MacOSXRuntimePlatform : RuntimePlatform { public override string Name => "MacOSX"; }
    public class iOSRuntimePlatform : RuntimePlatform { public override string Name => "iOS"; }

    public static class OptionsHelpers
    {
        /// <summary>
        /// Makes an instance of each concrete subclass of T in T's assembly and returns the one whose
        /// name matches, ignoring case; an unknown name throws with the known names.
        /// </summary>
        public static T CreateInstanceWithName<T>(string name, Func<T, string> nameOf)
        {
            var all = typeof(T).Assembly.GetTypes().Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (T)Activator.CreateInstance(t)).ToList();
            return all.FirstOrDefault(i => string.Equals(nameOf(i), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown {typeof(T).Name} `{name}`. Known names: {string.Join(", ", all.Select(nameOf))}");
        }
    }

    public interface IAssemblyResolver : Mono.Cecil.IAssemblyResolver
    {
        IEnumerable<NPath> GetSearchDirectories();
    }

    public static class CecilExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module)
        {
            return module.Types.SelectMany(AllNested);
        }

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(AllDefinedTypes);
        }

        /// <summary>True when System.Attribute is among the base types; an unresolved base ends the walk.</summary>
        public static bool IsAttribute(this TypeDefinition type)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
            {
                if (baseType.FullName == "System.Attribute")
                    return true;
            }
            return false;
        }

        static IEnumerable<TypeDefinition> AllNested(TypeDefinition type)
        {
            return new[] { type }.Concat(type.NestedTypes.SelectMany(AllNested));
        }
    }
}
