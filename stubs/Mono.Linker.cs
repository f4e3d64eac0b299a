// Stand-in for the Mono.Linker library: the linking core the tool builds on (context, annotations,
// tracer, pipeline, resolver). Small, with only the members the tool calls; the steps are in
// Mono.Linker.Steps.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    public enum AssemblyAction
    {
        Skip,
        Copy,
        Link,
        Delete
    }

    public enum MethodAction
    {
        Nothing,
        ForceParse
    }

    public enum TypePreserve
    {
        Nothing,
        All,
        Fields,
        Methods
    }

    [Flags]
    public enum I18nAssemblies
    {
        None = 0,
        CJK = 1,
        MidEast = 2,
        Other = 4,
        Rare = 8,
        West = 16,
        All = CJK | MidEast | Other | Rare | West
    }

    public class XmlResolutionException : Exception
    {
        public XmlResolutionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A directory resolver that keeps what it loaded by simple name and can be told to pass over
    /// assemblies it cannot find.
    /// </summary>
    public abstract class AssemblyResolver : BaseAssemblyResolver
    {
        public Dictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>();
        public bool IgnoreUnresolved { get; set; }

        public abstract AssemblyDefinition CacheAssembly(AssemblyDefinition assembly);
    }

    public class LinkContext
    {
        readonly List<AssemblyDefinition> _assemblies = new List<AssemblyDefinition>();
        readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public LinkContext(Pipeline pipeline, AssemblyResolver resolver)
        {
            Pipeline = pipeline;
            Resolver = resolver;
            ReaderParameters = new ReaderParameters { AssemblyResolver = resolver };
            Annotations = new AnnotationStore(this);
            Tracer = new Tracer();
        }

        public Pipeline Pipeline { get; }
        public AssemblyResolver Resolver { get; }
        public ReaderParameters ReaderParameters { get; }
        public AnnotationStore Annotations { get; protected set; }
        public Tracer Tracer { get; }
        public string OutputDirectory { get; set; }
        public AssemblyAction CoreAction { get; set; }
        /// <summary>Per-assembly actions by simple name; they win over every other rule.</summary>
        public Dictionary<string, AssemblyAction> Actions { get; } = new Dictionary<string, AssemblyAction>();
        public bool LinkSymbols { get; set; }
        public bool RegenerateGuid { get; set; }
        public bool KeepTypeForwarderOnlyAssemblies { get; set; }
        public bool KeepUsedAttributeTypesOnly { get; set; }
        public bool StripSecurity { get; set; }
        public bool StripResources { get; set; }
        public bool IgnoreUnresolved { get; set; }

        public void SetParameter(string key, string value) => _parameters[key] = value;
        public string GetParameter(string key) => _parameters.TryGetValue(key, out var value) ? value : null;

        public IEnumerable<AssemblyDefinition> GetAssemblies() => _assemblies.ToArray();

        /// <summary>Loads an input assembly from its file.</summary>
        public AssemblyDefinition Resolve(string file)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException($"Input assembly not found: {file}", file);
            return Register(Resolver.CacheAssembly(ModuleDefinition.ReadModule(file, ReaderParameters).Assembly));
        }

        /// <summary>Loads a referenced assembly; null when it is missing and unresolved names are ignored.</summary>
        public AssemblyDefinition Resolve(IMetadataScope scope)
        {
            return Register(scope is ModuleDefinition module ? module.Assembly : Resolver.Resolve((AssemblyNameReference)scope, ReaderParameters));
        }

        /// <summary>The class library: mscorlib, netstandard, System and System.*.</summary>
        public static bool IsCoreAssembly(string name) => name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.");

        /// <summary>
        /// The body is empty in this stub, so no debug symbols are ever read and no symbol reader
        /// is recorded. The linker's own SafeReadSymbols tries to load each registered assembly's
        /// symbols and catches any failure while doing so.
        /// </summary>
        public virtual void SafeReadSymbols(AssemblyDefinition assembly)
        {
        }

        AssemblyDefinition Register(AssemblyDefinition assembly)
        {
            if (assembly == null || _assemblies.Contains(assembly))
                return assembly;
            _assemblies.Add(assembly);
            var name = assembly.Name.Name;
            Annotations.SetAction(assembly, Actions.TryGetValue(name, out var action) ? action : IsCoreAssembly(name) ? CoreAction : AssemblyAction.Link);
            SafeReadSymbols(assembly);
            return assembly;
        }
    }

    public class AnnotationStore
    {
        protected readonly LinkContext context;
        readonly Dictionary<AssemblyDefinition, AssemblyAction> assembly_actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        readonly Dictionary<MethodDefinition, MethodAction> method_actions = new Dictionary<MethodDefinition, MethodAction>();
        readonly HashSet<IMetadataTokenProvider> marked = new HashSet<IMetadataTokenProvider>();
        readonly Dictionary<TypeDefinition, TypePreserve> preserved_types = new Dictionary<TypeDefinition, TypePreserve>();
        readonly Dictionary<AssemblyDefinition, ISymbolReader> symbol_readers = new Dictionary<AssemblyDefinition, ISymbolReader>();

        public AnnotationStore(LinkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// An assembly with no recorded action gives Skip in this stub. The linker's own
        /// AnnotationStore throws when asked for an assembly that has no action set.
        /// </summary>
        public AssemblyAction GetAction(AssemblyDefinition assembly) => assembly_actions.TryGetValue(assembly, out var action) ? action : AssemblyAction.Skip;
        public void SetAction(AssemblyDefinition assembly, AssemblyAction action) => assembly_actions[assembly] = action;
        public MethodAction GetAction(MethodDefinition method) => method_actions.TryGetValue(method, out var action) ? action : MethodAction.Nothing;
        public void SetAction(MethodDefinition method, MethodAction action) => method_actions[method] = action;

        /// <summary>Keeps the item and records the edge that reached it in the trace.</summary>
        public void Mark(IMetadataTokenProvider provider)
        {
            if (provider == null)
                return;
            marked.Add(provider);
            context.Tracer.AddDependency(provider);
        }

        public bool IsMarked(IMetadataTokenProvider provider) => provider != null && marked.Contains(provider);

        public void SetPreserve(TypeDefinition type, TypePreserve preserve) => preserved_types[type] = preserve;
        public bool IsPreserved(TypeDefinition type) => preserved_types.ContainsKey(type);
        public TypePreserve GetPreserve(TypeDefinition type) => preserved_types.TryGetValue(type, out var preserve) ? preserve : TypePreserve.Nothing;

        public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader) => symbol_readers[assembly] = symbolReader;
        public ISymbolReader GetSymbolReader(AssemblyDefinition assembly) => symbol_readers.TryGetValue(assembly, out var reader) ? reader : null;
    }

    /// <summary>
    /// Records, while enabled, an edge from the item on top of its stack to each item kept, and
    /// writes them as `&lt;dependencies&gt;&lt;edge b="…" e="…"/&gt;` (gzipped for a .gz name).
    /// </summary>
    public class Tracer
    {
        readonly Stack<object> _stack = new Stack<object>();
        readonly HashSet<(string, string)> _edges = new HashSet<(string, string)>();
        readonly HashSet<string> _reached = new HashSet<string>();

        public bool Enabled { get; set; }
        /// <summary>Only the first edge that reaches each item is recorded.</summary>
        public bool ReducedTracing { get; set; }
        public string DependenciesFileName { get; set; }

        public void Push(object item, bool addDependency = true)
        {
            if (addDependency)
                AddDependency(item);
            _stack.Push(item);
        }

        public void Pop() => _stack.Pop();

        public void AddDependency(object item)
        {
            if (!Enabled || _stack.Count == 0)
                return;
            var end = NameOf(item);
            if (ReducedTracing && !_reached.Add(end))
                return;
            _edges.Add((NameOf(_stack.Peek()), end));
        }

        public void Finish()
        {
            if (!Enabled)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DependenciesFileName)));
            using (Stream file = File.Create(DependenciesFileName))
            using (var stream = DependenciesFileName.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : file)
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("dependencies");
                foreach (var (begin, end) in _edges)
                {
                    writer.WriteStartElement("edge");
                    writer.WriteAttributeString("b", begin);
                    writer.WriteAttributeString("e", end);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        static string NameOf(object item)
        {
            switch (item)
            {
                case MemberReference member: return member.FullName;
                case AssemblyDefinition assembly: return assembly.FullName;
                case Delegate predicate: return predicate.Method.Name;
                default: return item.ToString();
            }
        }
    }

    /// <summary>Runs its steps in order; a step may add steps to the part not yet run.</summary>
    public class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();

        public void AppendStep(IStep step) => _steps.Add(step);

        public void AddStepBefore(Type target, IStep step) => AddStepBefore(_steps.FirstOrDefault(target.IsInstanceOfType), step);

        public void AddStepBefore(IStep target, IStep step)
        {
            var index = _steps.IndexOf(target);
            _steps.Insert(index < 0 ? _steps.Count : index, step);
        }

        public IEnumerable<IStep> GetSteps() => _steps.ToArray();

        public void Process(LinkContext context)
        {
            while (_steps.Count > 0)
            {
                var step = _steps[0];
                context.Tracer.Push(step, false);
                step.Process(context);
                context.Tracer.Pop();
                _steps.Remove(step);
            }
        }
    }
}
