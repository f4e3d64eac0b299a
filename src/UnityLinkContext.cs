using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public class UnityLinkContext : LinkContext
    {
        public UnityLinkContext(Pipeline pipeline, AssemblyResolver resolver) : base(pipeline, resolver)
        {
            base.Annotations = new UnityAnnotationStore(this);
        }

        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;

        public RuntimeProfile DotnetProfile { get; set; }

        /// <summary>Link xml elements tagged with one of these features are skipped.</summary>
        public HashSet<string> DontPreserveFeatures { get; } = new HashSet<string>();

        /// <summary>
        /// True when the named assembly is an input or another loaded assembly references it, so the
        /// inputs or their references brought it in; one that only a link xml file loaded is not.
        /// </summary>
        public bool HasAssembly(string name)
        {
            return (LinkerOptions.IncludeAssembly ?? new NPath[0]).Any(a => a.FileNameWithoutExtension == name)
                || GetAssemblies().Any(a => a.Name.Name != name && a.MainModule.AssemblyReferences.Any(r => r.Name == name));
        }

        /// <summary>
        /// With symbols linked, reads the portable .pdb or the .mdb beside the assembly and records
        /// it with its type; an unreadable symbol file is passed over.
        /// </summary>
        public override void SafeReadSymbols(AssemblyDefinition assembly)
        {
            var file = assembly.MainModule.FileName;
            if (!LinkSymbols || file == null)
                return;
            var symbolType = File.Exists(Path.ChangeExtension(file, ".pdb")) ? SymbolType.Pdb : SymbolType.Mdb;
            if (symbolType == SymbolType.Mdb && !File.Exists(file + ".mdb"))
                return;
            try
            {
                var provider = symbolType == SymbolType.Pdb ? (ISymbolReaderProvider)new PortablePdbReaderProvider() : new MdbReaderProvider();
                var reader = provider.GetSymbolReader(assembly.MainModule, file);
                assembly.MainModule.ReadSymbols(reader);
                Annotations.AddSymbolReader(assembly, reader, symbolType);
            }
            catch (Exception e) when (e is InvalidOperationException || e is BadImageFormatException || e is SymbolsNotMatchingException)
            {
                Console.WriteLine("Warning: symbols of {0} could not be read: {1}", file, e.Message);
            }
        }
    }
}
