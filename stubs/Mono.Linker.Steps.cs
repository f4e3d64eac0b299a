// Stand-in for the steps of the Mono.Linker library: loading inputs and references, link xml
// (files and embedded), marking, sweeping and output. Small, with only what the tool's jobs need.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }

    public abstract class BaseStep : IStep
    {
        public LinkContext Context { get; private set; }
        public AnnotationStore Annotations => Context.Annotations;

        /// <summary>
        /// The library's BaseStep also checks ConditionToProcess before Process and calls
        /// EndProcess afterwards. This stub has neither: it always runs Process and then
        /// ProcessAssembly for each loaded assembly.
        /// </summary>
        public void Process(LinkContext context)
        {
            Context = context;
            Process();
            foreach (var assembly in context.GetAssemblies())
                ProcessAssembly(assembly);
        }

        protected virtual void Process()
        {
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly)
        {
        }
    }

    /// <summary>
    /// Loads an input. A library is copied whole and a program is linked from its entry point,
    /// unless a per-assembly action says otherwise.
    /// </summary>
    public class ResolveFromAssemblyStep : IStep
    {
        readonly string _file;

        public ResolveFromAssemblyStep(string file)
        {
            _file = file;
        }

        public void Process(LinkContext context)
        {
            var assembly = context.Resolve(_file);
            var entryPoint = assembly.MainModule.EntryPoint;
            if (!context.Actions.ContainsKey(assembly.Name.Name))
                context.Annotations.SetAction(assembly, entryPoint == null ? AssemblyAction.Copy : AssemblyAction.Link);
            if (entryPoint == null || context.Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            context.Tracer.Push(assembly);
            context.Annotations.Mark(entryPoint.DeclaringType);
            context.Annotations.Mark(entryPoint);
            context.Tracer.Pop();
        }
    }

    /// <summary>Loads the references of every loaded assembly, transitively.</summary>
    public class LoadReferencesStep : IStep
    {
        public void Process(LinkContext context)
        {
            var seen = new HashSet<AssemblyDefinition>();
            AssemblyDefinition next;
            while ((next = context.GetAssemblies().FirstOrDefault(seen.Add)) != null)
            {
                foreach (var reference in next.MainModule.AssemblyReferences)
                    context.Resolve(reference);
            }
        }
    }

    /// <summary>
    /// Applies the link xml resources embedded in the loaded assemblies by adding a step for each
    /// before marking; the resource is removed from a linked assembly when resources are stripped.
    /// The class library is passed over: its descriptors are written for another linker.
    /// </summary>
    public class BlacklistStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) == AssemblyAction.Skip || LinkContext.IsCoreAssembly(assembly.Name.Name))
                return;
            foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(IsLinkXml).ToList())
            {
                Context.Pipeline.AddStepBefore(typeof(MarkStep), GetExternalResolveStep(resource, assembly));
                if (Context.StripResources && Annotations.GetAction(assembly) == AssemblyAction.Link)
                    assembly.MainModule.Resources.Remove(resource);
            }
        }

        protected virtual IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
        {
            return new ResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly, assembly.Name.Name + " Resource: " + resource.Name);
        }

        protected static XPathDocument GetExternalDescriptor(EmbeddedResource resource)
        {
            using (var stream = resource.GetResourceStream())
                return new XPathDocument(stream);
        }

        static bool IsLinkXml(EmbeddedResource resource)
        {
            if (!resource.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                return GetExternalDescriptor(resource).CreateNavigator().SelectSingleNode("/linker") != null;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Keeps what a link xml descriptor names: assemblies, types (preserve all, fields, methods or
    /// nothing), methods, fields, properties and events, by signature or by name.
    /// </summary>
    public class ResolveFromXmlStep : IStep
    {
        readonly XPathDocument _document;
        readonly string _xmlDocumentLocation;

        public ResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
        {
            _document = document;
            _xmlDocumentLocation = xmlDocumentLocation;
        }

        /// <summary>
        /// In this stub resourceName and resourceAssembly are ignored, whereas the library's step
        /// keeps the embedded resource and the assembly it came from.
        /// </summary>
        public ResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly, string xmlDocumentLocation)
            : this(document, xmlDocumentLocation)
        {
        }

        public LinkContext Context { get; private set; }

        public void Process(LinkContext context)
        {
            Context = context;
            ProcessAssemblies(context, _document.CreateNavigator().Select("/linker/assembly"));
        }

        protected virtual void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
            {
                var assembly = GetAssembly(context, GetAssemblyName(iterator.Current));
                if (assembly != null)
                    ProcessAssembly(assembly, iterator);
            }
        }

        protected AssemblyDefinition GetAssembly(LinkContext context, AssemblyNameReference assemblyName)
        {
            return context.Resolve(assemblyName);
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator)
        {
            var nav = iterator.Current;
            if (GetAttribute(nav, "preserve") == "all")
            {
                foreach (var type in assembly.AllDefinedTypes())
                {
                    Context.Annotations.Mark(type);
                    Context.Annotations.SetPreserve(type, TypePreserve.All);
                }
                return;
            }
            var types = nav.SelectChildren("type", "");
            while (types.MoveNext())
            {
                var fullname = GetAttribute(types.Current, "fullname");
                var type = assembly.MainModule.GetType(fullname);
                if (type == null)
                    AddUnresolveMarker(string.Format("T: {0}", fullname));
                else
                    ProcessType(type, types.Current);
            }
        }

        protected virtual void ProcessType(TypeDefinition type, XPathNavigator nav)
        {
            Context.Annotations.Mark(type);
            var preserve = GetAttribute(nav, "preserve");
            if (string.IsNullOrEmpty(preserve) && !nav.HasChildren)
                preserve = "all";
            if (!string.IsNullOrEmpty(preserve))
                Context.Annotations.SetPreserve(type, (TypePreserve)Enum.Parse(typeof(TypePreserve), preserve, true));
            ProcessChildren(type, nav, "method", ProcessMethod);
            ProcessChildren(type, nav, "field", ProcessField);
            ProcessChildren(type, nav, "property", ProcessProperty);
            ProcessChildren(type, nav, "event", ProcessEvent);
        }

        protected virtual void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            MarkMembers(type, iterator, type.Methods, SignatureOf, m => new IMetadataTokenProvider[] { m });
        }

        protected virtual void ProcessField(TypeDefinition type, XPathNodeIterator iterator)
        {
            MarkMembers(type, iterator, type.Fields, f => f.FieldType.FullName + " " + f.Name, f => new IMetadataTokenProvider[] { f });
        }

        protected virtual void ProcessProperty(TypeDefinition type, XPathNodeIterator iterator)
        {
            MarkMembers(type, iterator, type.Properties, p => p.PropertyType.FullName + " " + p.Name, p => new IMetadataTokenProvider[] { p, p.GetMethod, p.SetMethod });
        }

        protected virtual void ProcessEvent(TypeDefinition type, XPathNodeIterator iterator)
        {
            MarkMembers(type, iterator, type.Events, e => e.EventType.FullName + " " + e.Name, e => new IMetadataTokenProvider[] { e, e.AddMethod, e.RemoveMethod, e.InvokeMethod });
        }

        protected MethodDefinition GetMethod(TypeDefinition type, string signature)
        {
            return type.Methods.FirstOrDefault(m => SignatureOf(m) == signature);
        }

        protected static string GetSignature(XPathNavigator nav) => GetAttribute(nav, "signature");

        protected static string GetAttribute(XPathNavigator nav, string attribute) => nav.GetAttribute(attribute, "");

        protected virtual AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            return AssemblyNameReference.Parse(GetAttribute(nav, "fullname"));
        }

        protected void AddUnresolveMarker(string signature)
        {
            Console.WriteLine("Warning: unresolved {0} in {1}", signature, _xmlDocumentLocation);
        }

        public override string ToString() => $"ResolveFromXmlStep ({_xmlDocumentLocation})";

        static void ProcessChildren(TypeDefinition type, XPathNavigator nav, string element, Action<TypeDefinition, XPathNodeIterator> process)
        {
            var children = nav.SelectChildren(element, "");
            while (children.MoveNext())
                process(type, children);
        }

        static string SignatureOf(MethodDefinition method)
        {
            return method.ReturnType.FullName + " " + method.Name + "(" + string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName)) + ")";
        }

        /// <summary>The element's signature picks the member with that key; else its name picks each member of that name.</summary>
        void MarkMembers<T>(TypeDefinition type, XPathNodeIterator iterator, IEnumerable<T> members, Func<T, string> keyOf, Func<T, IMetadataTokenProvider[]> parts) where T : IMemberDefinition
        {
            var signature = GetSignature(iterator.Current);
            var name = GetAttribute(iterator.Current, "name");
            var found = members.Where(m => string.IsNullOrEmpty(signature) ? m.Name == name : keyOf(m) == signature).ToList();
            if (found.Count == 0)
                AddUnresolveMarker(string.Format("T: {0}; {1}: {2}", type, iterator.Current.Name, string.IsNullOrEmpty(signature) ? name : signature));
            foreach (var provider in found.SelectMany(parts))
                Context.Annotations.Mark(provider);
        }
    }

    /// <summary>
    /// Keeps, in linked assemblies, what the roots reach: the items earlier steps marked, methods
    /// set to ForceParse, and all of each copied assembly. Repeats until nothing new is found,
    /// then writes the trace.
    /// </summary>
    public class MarkStep : IStep
    {
        LinkContext _context;
        readonly Queue<IMetadataTokenProvider> _queue = new Queue<IMetadataTokenProvider>();
        readonly HashSet<IMetadataTokenProvider> _processed = new HashSet<IMetadataTokenProvider>();
        readonly List<CustomAttribute> _lateAttributes = new List<CustomAttribute>();

        AnnotationStore Annotations => _context.Annotations;

        public void Process(LinkContext context)
        {
            _context = context;
            var linked = context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link).ToList();
            foreach (var assembly in context.GetAssemblies())
            {
                // The library's MarkStep marks every copied assembly whole. This stub passes over
                // a copied assembly that references no linked one.
                var action = Annotations.GetAction(assembly);
                // A copied assembly matters only where it uses a linked one.
                if (action != AssemblyAction.Link && (action != AssemblyAction.Copy || !assembly.MainModule.AssemblyReferences.Any(r => linked.Any(l => l.Name.Name == r.Name))))
                    continue;
                context.Tracer.Push(assembly, false);
                foreach (var item in assembly.AllDefinedTypes().SelectMany(t => new IMetadataTokenProvider[] { t }.Concat(t.Methods).Concat(t.Fields).Concat(t.Properties).Concat(t.Events)))
                {
                    var moduleType = ((MemberReference)item).DeclaringType?.Name == "<Module>" || (item as TypeDefinition)?.Name == "<Module>";
                    if (action == AssemblyAction.Copy || moduleType || Annotations.IsMarked(item))
                        Enqueue(item);
                    else if (item is MethodDefinition method && Annotations.GetAction(method) == MethodAction.ForceParse)
                        MarkDefinition(item);
                }
                MarkCustomAttributes(assembly);
                MarkCustomAttributes(assembly.MainModule);
                context.Tracer.Pop();
            }
            do
            {
                while (_queue.Count > 0)
                    ProcessItem(_queue.Dequeue());
                MarkImplied(linked);
            }
            while (_queue.Count > 0);
            context.Tracer.Finish();
        }

        /// <summary>The item and the places that carry custom attributes with it.</summary>
        public static IEnumerable<ICustomAttributeProvider> AttributeProviders(ICustomAttributeProvider item)
        {
            yield return item;
            if (item is IGenericParameterProvider generic && generic.HasGenericParameters)
                foreach (var parameter in generic.GenericParameters)
                {
                    yield return parameter;
                    foreach (var constraint in parameter.Constraints)
                        yield return constraint;
                }
            if (item is MethodDefinition method)
            {
                yield return method.MethodReturnType;
                foreach (var parameter in method.Parameters)
                    yield return parameter;
            }
            if (item is TypeDefinition type)
                foreach (var implementation in type.Interfaces)
                    yield return implementation;
        }

        bool IsLinked(IMetadataTokenProvider item) => Annotations.GetAction(((MemberReference)item).Module.Assembly) == AssemblyAction.Link;

        void Enqueue(IMetadataTokenProvider item)
        {
            if (item != null && _processed.Add(item))
                _queue.Enqueue(item);
        }

        void MarkDefinition(IMetadataTokenProvider item)
        {
            if (item == null || !IsLinked(item))
                return;
            Annotations.Mark(item);
            Enqueue(item);
        }

        T Check<T>(T definition, MemberReference reference) where T : class
        {
            if (definition == null && !_context.IgnoreUnresolved)
                throw new InvalidOperationException($"Unable to resolve {reference.FullName} referenced from {reference.Module?.Assembly.Name.Name}");
            return definition;
        }

        void MarkType(TypeReference type)
        {
            switch (type)
            {
                case null:
                case GenericParameter _:
                    return;
                case GenericInstanceType instance:
                    MarkType(instance.ElementType);
                    foreach (var argument in instance.GenericArguments)
                        MarkType(argument);
                    return;
                case FunctionPointerType pointer:
                    MarkSignature(pointer);
                    return;
                case IModifierType modified:
                    MarkType(modified.ModifierType);
                    MarkType(modified.ElementType);
                    return;
                case TypeSpecification specification:
                    MarkType(specification.ElementType);
                    return;
            }
            MarkDefinition(Check(type.Resolve(), type));
        }

        void MarkMethod(MethodReference method)
        {
            if (method is GenericInstanceMethod instance)
            {
                foreach (var argument in instance.GenericArguments)
                    MarkType(argument);
                method = instance.ElementMethod;
            }
            MarkType(method.DeclaringType);
            if (!(method.DeclaringType is ArrayType))
                MarkDefinition(Check(method.Resolve(), method));
        }

        void MarkField(FieldReference field)
        {
            MarkType(field.DeclaringType);
            MarkDefinition(Check(field.Resolve(), field));
        }

        void MarkCustomAttributes(ICustomAttributeProvider item)
        {
            foreach (var provider in AttributeProviders(item).Where(p => p.HasCustomAttributes))
            {
                if (_context.KeepUsedAttributeTypesOnly)
                    _lateAttributes.AddRange(provider.CustomAttributes);
                else
                    foreach (var attribute in provider.CustomAttributes)
                        MarkCustomAttribute(attribute);
            }
        }

        void MarkCustomAttribute(CustomAttribute attribute)
        {
            MarkMethod(attribute.Constructor);
            var type = attribute.AttributeType.Resolve();
            foreach (var argument in attribute.ConstructorArguments)
                MarkAttributeArgument(argument);
            foreach (var named in attribute.Properties)
            {
                MarkDefinition(type?.Properties.FirstOrDefault(p => p.Name == named.Name)?.SetMethod);
                MarkAttributeArgument(named.Argument);
            }
            foreach (var named in attribute.Fields)
            {
                MarkDefinition(type?.Fields.FirstOrDefault(f => f.Name == named.Name));
                MarkAttributeArgument(named.Argument);
            }
        }

        void MarkAttributeArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            if (argument.Value is TypeReference type)
                MarkType(type);
            else if (argument.Value is CustomAttributeArgument boxed)
                MarkAttributeArgument(boxed);
            else if (argument.Value is CustomAttributeArgument[] array)
                foreach (var element in array)
                    MarkAttributeArgument(element);
        }

        void ProcessItem(IMetadataTokenProvider item)
        {
            _context.Tracer.Push(item, false);
            MarkDefinition(((MemberReference)item).DeclaringType?.Resolve());
            MarkCustomAttributes((ICustomAttributeProvider)item);
            foreach (var parameter in AttributeProviders((ICustomAttributeProvider)item).OfType<GenericParameter>())
                foreach (var constraint in parameter.Constraints)
                    MarkType(constraint.ConstraintType);
            switch (item)
            {
                case TypeDefinition type:
                    ProcessType(type);
                    break;
                case MethodDefinition method:
                    ProcessMethod(method);
                    break;
                case FieldDefinition field:
                    MarkType(field.FieldType);
                    break;
                case PropertyDefinition property:
                    MarkType(property.PropertyType);
                    break;
                case EventDefinition @event:
                    MarkType(@event.EventType);
                    break;
            }
            _context.Tracer.Pop();
        }

        void ProcessType(TypeDefinition type)
        {
            MarkType(type.BaseType);
            foreach (var implementation in type.Interfaces)
                MarkType(implementation.InterfaceType);
            MarkDefinition(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            var preserve = Annotations.GetPreserve(type);
            if (type.IsValueType || preserve == TypePreserve.All || preserve == TypePreserve.Fields)
                foreach (var field in type.Fields)
                    MarkDefinition(field);
            if (preserve == TypePreserve.All || preserve == TypePreserve.Methods)
                foreach (var method in type.Methods)
                    MarkDefinition(method);
        }

        void MarkSignature(IMethodSignature signature)
        {
            MarkType(signature.ReturnType);
            foreach (var parameter in signature.Parameters)
                MarkType(parameter.ParameterType);
        }

        void ProcessMethod(MethodDefinition method)
        {
            MarkSignature(method);
            foreach (var overridden in method.Overrides)
                MarkMethod(overridden);
            if (!method.HasBody)
                return;
            foreach (var variable in method.Body.Variables)
                MarkType(variable.VariableType);
            foreach (var handler in method.Body.ExceptionHandlers)
                MarkType(handler.CatchType);
            foreach (var instruction in method.Body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case MethodReference callee:
                        MarkMethod(callee);
                        break;
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case CallSite site:
                        MarkSignature(site);
                        break;
                }
            }
        }

        /// <summary>
        /// In kept types: virtual methods that override or implement a kept or outside method,
        /// properties and events with a kept accessor; and, with used attributes only, the
        /// attributes whose type is kept or outside the linked assemblies.
        /// </summary>
        void MarkImplied(List<AssemblyDefinition> linked)
        {
            foreach (var type in linked.SelectMany(a => a.AllDefinedTypes()).Where(Annotations.IsMarked))
            {
                foreach (var method in type.Methods.Where(m => m.IsVirtual && !Annotations.IsMarked(m) && Overrides(m)))
                    MarkDefinition(method);
                foreach (var property in type.Properties.Where(p => Annotations.IsMarked(p.GetMethod) || Annotations.IsMarked(p.SetMethod)))
                    MarkDefinition(property);
                foreach (var @event in type.Events.Where(e => Annotations.IsMarked(e.AddMethod) || Annotations.IsMarked(e.RemoveMethod)))
                    MarkDefinition(@event);
            }
            foreach (var attribute in _lateAttributes.ToList())
            {
                var type = attribute.AttributeType.Resolve();
                if (type != null && IsLinked(type) && !Annotations.IsMarked(type))
                    continue;
                _lateAttributes.Remove(attribute);
                MarkCustomAttribute(attribute);
            }
        }

        bool Overrides(MethodDefinition method)
        {
            bool KeptOrOutside(MethodDefinition m) => m != null && (!IsLinked(m) || Annotations.IsMarked(m));
            if (method.Overrides.Any(o => KeptOrOutside(o.Resolve())))
                return true;
            // This stub matches an override by name and parameter count only, while the library's
            // linker compares full method signatures when it maps overrides.
            return BaseTypesAndInterfaces(method.DeclaringType).Any(t => t.Methods.Any(m => m.IsVirtual && m.Name == method.Name && m.Parameters.Count == method.Parameters.Count && KeptOrOutside(m)));
        }

        IEnumerable<TypeDefinition> BaseTypesAndInterfaces(TypeDefinition type)
        {
            for (var current = type; current != null; current = current.BaseType == null ? null : Check(current.BaseType.Resolve(), current.BaseType))
            {
                if (current != type)
                    yield return current;
                foreach (var implementation in current.Interfaces)
                {
                    var resolved = Check(implementation.InterfaceType.Resolve(), implementation.InterfaceType);
                    if (resolved != null)
                        yield return resolved;
                }
            }
        }
    }

    /// <summary>
    /// Removes from linked assemblies what marking did not keep. A linked assembly with nothing kept
    /// is deleted, or copied when it only forwards types and facades are kept.
    /// </summary>
    public class SweepStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            var module = assembly.MainModule;
            if (!module.Types.Any(t => t.Name != "<Module>" && Annotations.IsMarked(t)))
            {
                var facade = module.Types.All(t => t.Name == "<Module>") && module.ExportedTypes.Any(t => t.IsForwarder);
                Annotations.SetAction(assembly, facade && Context.KeepTypeForwarderOnlyAssemblies ? AssemblyAction.Copy : AssemblyAction.Delete);
                return;
            }
            // Attributes go first, while the types they name can still be resolved.
            foreach (var item in new ICustomAttributeProvider[] { assembly, module }.Concat(module.GetTypes().SelectMany(t => new ICustomAttributeProvider[] { t }.Concat(t.Methods).Concat(t.Fields).Concat(t.Properties).Concat(t.Events))))
                SweepAttributes(item);
            SweepTypes(module.Types);
        }

        void SweepTypes(IList<TypeDefinition> types)
        {
            foreach (var type in types.ToList())
            {
                if (type.Name == "<Module>")
                    continue;
                if (!Annotations.IsMarked(type))
                {
                    types.Remove(type);
                    continue;
                }
                SweepTypes(type.NestedTypes);
                Sweep(type.Methods);
                Sweep(type.Fields);
                Sweep(type.Properties);
                Sweep(type.Events);
                foreach (var property in type.Properties)
                {
                    property.GetMethod = Kept(property.GetMethod);
                    property.SetMethod = Kept(property.SetMethod);
                }
                foreach (var @event in type.Events)
                {
                    @event.AddMethod = Kept(@event.AddMethod);
                    @event.RemoveMethod = Kept(@event.RemoveMethod);
                    @event.InvokeMethod = Kept(@event.InvokeMethod);
                }
            }
        }

        MethodDefinition Kept(MethodDefinition method) => Annotations.IsMarked(method) ? method : null;

        void Sweep<T>(IList<T> members) where T : IMetadataTokenProvider
        {
            foreach (var member in members.Where(m => !Annotations.IsMarked(m)).ToList())
                members.Remove(member);
        }

        /// <summary>
        /// With used attributes only, drops attributes whose type was removed; with security
        /// stripping, drops security declarations and System.Security attributes.
        /// </summary>
        void SweepAttributes(ICustomAttributeProvider item)
        {
            if (Context.StripSecurity && item is ISecurityDeclarationProvider secure && secure.HasSecurityDeclarations)
                secure.SecurityDeclarations.Clear();
            foreach (var provider in MarkStep.AttributeProviders(item).Where(p => p.HasCustomAttributes))
            {
                foreach (var attribute in provider.CustomAttributes.ToList())
                {
                    var type = attribute.AttributeType.Resolve();
                    if ((Context.KeepUsedAttributeTypesOnly && type != null && Annotations.GetAction(type.Module.Assembly) == AssemblyAction.Link && !Annotations.IsMarked(type))
                        || (Context.StripSecurity && attribute.AttributeType.Namespace.StartsWith("System.Security")))
                        provider.CustomAttributes.Remove(attribute);
                }
            }
        }
    }

    /// <summary>Writes linked assemblies (with their symbols), copies copied ones and deletes deleted ones.</summary>
    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
        }

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            switch (Annotations.GetAction(assembly))
            {
                case AssemblyAction.Link:
                    if (Context.RegenerateGuid)
                        assembly.MainModule.Mvid = Guid.NewGuid();
                    // Precompiled native code no longer matches the linked IL, so only the IL is written.
                    assembly.MainModule.Attributes = (assembly.MainModule.Attributes | ModuleAttributes.ILOnly) & ~ModuleAttributes.ILLibrary;
                    var symbols = Annotations.GetSymbolReader(assembly);
                    WriteAssembly(assembly, Context.OutputDirectory, new WriterParameters { WriteSymbols = symbols != null, SymbolWriterProvider = symbols?.GetWriterProvider() });
                    break;
                case AssemblyAction.Copy:
                    CopyAssembly(assembly, Context.OutputDirectory);
                    break;
                case AssemblyAction.Delete:
                    DeleteAssembly(assembly, Context.OutputDirectory);
                    break;
            }
        }

        protected virtual void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            assembly.Write(GetAssemblyFileName(assembly, directory), writerParameters);
        }

        /// <summary>Copies the input file, and its .pdb or .mdb beside it when symbols are linked.</summary>
        protected virtual void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            var source = assembly.MainModule.FileName;
            var target = GetAssemblyFileName(assembly, directory);
            if (Path.GetFullPath(source) == Path.GetFullPath(target))
                return;
            File.Copy(source, target, true);
            if (Context.LinkSymbols && File.Exists(Path.ChangeExtension(source, ".pdb")))
                File.Copy(Path.ChangeExtension(source, ".pdb"), Path.ChangeExtension(target, ".pdb"), true);
            if (Context.LinkSymbols && File.Exists(source + ".mdb"))
                File.Copy(source + ".mdb", target + ".mdb", true);
        }

        protected virtual void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            var file = GetAssemblyFileName(assembly, directory);
            if (File.Exists(file))
                File.Delete(file);
        }

        protected virtual string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            return Path.Combine(directory, Path.GetFileName(assembly.MainModule.FileName));
        }
    }

    /// <summary>Loads the chosen I18N assemblies that the search directories hold, to be copied.</summary>
    public class LoadI18nAssemblies : IStep
    {
        readonly I18nAssemblies _assemblies;

        public LoadI18nAssemblies(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        public void Process(LinkContext context)
        {
            if (_assemblies == I18nAssemblies.None)
                return;
            var names = new[] { "I18N" }.Concat(Enum.GetValues(typeof(I18nAssemblies)).Cast<I18nAssemblies>()
                .Where(a => a != I18nAssemblies.None && a != I18nAssemblies.All && _assemblies.HasFlag(a)).Select(a => "I18N." + a));
            foreach (var name in names)
            {
                try
                {
                    var assembly = context.Resolve(new AssemblyNameReference(name, new Version()));
                    if (assembly != null)
                        context.Annotations.SetAction(assembly, AssemblyAction.Copy);
                }
                catch (AssemblyResolutionException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Keeps the types and members an API descriptor lists:
    /// assemblies/assembly/namespaces/namespace/classes/class, with fields, properties, events,
    /// methods and constructors by name, and nested classes.
    /// </summary>
    public class ResolveFromXApiStep : IStep
    {
        readonly XPathDocument _document;

        public ResolveFromXApiStep(XPathDocument document)
        {
            _document = document;
        }

        public void Process(LinkContext context)
        {
            var assemblies = _document.CreateNavigator().Select("/assemblies/assembly");
            while (assemblies.MoveNext())
            {
                var assembly = context.Resolve(AssemblyNameReference.Parse(assemblies.Current.GetAttribute("name", "")));
                var namespaces = assemblies.Current.Select("namespaces/namespace");
                while (assembly != null && namespaces.MoveNext())
                {
                    var ns = namespaces.Current.GetAttribute("name", "");
                    ProcessClasses(context, namespaces.Current, name => assembly.MainModule.GetType(ns, name));
                }
            }
        }

        static void ProcessClasses(LinkContext context, XPathNavigator parent, Func<string, TypeDefinition> find)
        {
            var classes = parent.Select("classes/class");
            while (classes.MoveNext())
            {
                var nav = classes.Current;
                var type = find(nav.GetAttribute("name", ""));
                if (type == null)
                {
                    Console.WriteLine("Warning: unresolved type {0} in API descriptor", nav.GetAttribute("name", ""));
                    continue;
                }
                context.Annotations.Mark(type);
                var names = new HashSet<string>();
                var members = nav.Select("fields/field|properties/property|events/event|methods/method|constructors/constructor");
                while (members.MoveNext())
                {
                    var name = members.Current.GetAttribute("name", "");
                    // A method's name stands inside its signature: "System.Void M(System.Int32)".
                    names.Add(name.Contains('(') ? name.Substring(0, name.IndexOf('(')).Split(' ').Last() : name);
                }
                foreach (var member in type.Fields.Cast<IMemberDefinition>().Concat(type.Methods).Where(m => names.Contains(m.Name)))
                    context.Annotations.Mark(member);
                foreach (var property in type.Properties.Where(p => names.Contains(p.Name)))
                    foreach (var part in new IMetadataTokenProvider[] { property, property.GetMethod, property.SetMethod })
                        context.Annotations.Mark(part);
                foreach (var @event in type.Events.Where(e => names.Contains(e.Name)))
                    foreach (var part in new IMetadataTokenProvider[] { @event, @event.AddMethod, @event.RemoveMethod })
                        context.Annotations.Mark(part);
                ProcessClasses(context, nav, name => type.NestedTypes.FirstOrDefault(n => n.Name == name));
            }
        }
    }
}
