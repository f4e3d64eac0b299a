/*
 * Drives preservation from link XML and adds several attributes on top of the base resolver. The
 * feature attribute skips any assembly, type, field, property, event or method whose feature is
 * listed in DontPreserveFeatures. The ignoreIfMissing attribute suppresses resolution errors. The
 * ignoreIfUnreferenced attribute skips assemblies the context does not hold. The stub attribute
 * records a stub action in the annotation store instead of taking the base method path. The
 * windowsruntime attribute marks the assembly reference as Windows Runtime. ProcessAssemblies
 * resolves each assembly node, and ProcessAssembly filters it before the base class descends into
 * the overridden member handlers.
 */
using System;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        private static readonly string _windowsruntime = "windowsruntime";
        private static readonly string _ignoreIfMissing = "ignoreIfMissing";
        private static readonly string _ignoreIfUnreferenced = "ignoreIfUnreferenced";
        private static readonly string _stub = "stub";

        /// <summary>
        /// Holds the link file path, which the error message names. It stays null for
        /// resource-based steps, so their message omits the file.
        /// </summary>
        private string _file;
        
        public UnityResolveFromXmlStep(string file) : base(new XPathDocument(file), file)
        {
            this._file = file;
        }

        public UnityResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly) : base(document, resourceName, resourceAssembly, string.Format("{0} Resource: {1}", resourceAssembly.Name.Name, resourceName))
        {
        }
        
        /// <summary>
        /// The cast throws InvalidCastException if the step runs with a context that is not a
        /// UnityLinkContext.
        /// </summary>
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        public UnityAnnotationStore Annotations => Context.Annotations;
        
        protected override void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
            {
                var assemblyName = GetAssemblyName(iterator.Current);
                try
                {
                    // A null result skips the node silently, with no error.
                    var assembly = base.GetAssembly(context, assemblyName);
                    if (assembly != null)
                        ProcessAssembly(assembly, iterator);
                }
                catch (AssemblyResolutionException ex)
                {
                    // A resolution failure is rethrown as an XmlResolutionException unless the
                    // node sets ignoreIfMissing to a nonzero number.
                    if (!GetIgnoreIfMissing(iterator.Current))
                        throw new XmlResolutionException(_file != null
                                ? string.Format(
                                    "Unable to find the file for the assembly named '{0}' specified in link file '{1}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.",
                                    assemblyName.ToString(),
                                    _file)
                                : string.Format(
                                    "Unable to find the file for the assembly named '{0}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.",
                                    assemblyName.ToString()),
                            ex);
                }
            }
        }

        protected override void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator)
        {
            // The feature check comes first, so a disabled feature skips the assembly even when it
            // is referenced.
            if (TaggedWithDisabledFeature(iterator.Current))
                return;
            
            // HasAssembly is looked up by simple name only, so version and culture play no part.
            if (GetIgnoreIfUnreferenced(iterator.Current) && !Context.HasAssembly(assembly.Name.Name))
                return;
            
            base.ProcessAssembly(assembly, iterator);
        }

        protected override void ProcessType(TypeDefinition type, XPathNavigator nav)
        {
            if (TaggedWithDisabledFeature(nav))
                return;
            
            base.ProcessType(type, nav);
        }

        protected override void ProcessEvent(TypeDefinition type, XPathNodeIterator iterator)
        {
            if (TaggedWithDisabledFeature(iterator.Current))
                return;

            base.ProcessEvent(type, iterator);
        }

        protected override void ProcessField(TypeDefinition type, XPathNodeIterator iterator)
        {
            if (TaggedWithDisabledFeature(iterator.Current))
                return;
            
            base.ProcessField(type, iterator);
        }

        protected override void ProcessProperty(TypeDefinition type, XPathNodeIterator iterator)
        {
            if (TaggedWithDisabledFeature(iterator.Current))
                return;
            
            base.ProcessProperty(type, iterator);
        }

        bool TaggedWithDisabledFeature(XPathNavigator nav)
        {
            // A missing or empty feature attribute never disables anything.
            string featureName = GetAttribute(nav, "feature");
            if (string.IsNullOrEmpty(featureName))
                return false;
            
            return Context.DontPreserveFeatures.Contains(featureName);
        }

        static bool GetIgnoreIfMissing(XPathNavigator nav)
        {
            int setting;
            // TryParse leaves setting at 0 when it fails. So "1" or "2" yields true, while a
            // missing attribute, "0" or "true" yields false.
            Int32.TryParse(GetAttribute(nav, _ignoreIfMissing), out setting);
            return setting != 0;
        }

        static bool GetIgnoreIfUnreferenced(XPathNavigator nav)
        {
            int setting;
            Int32.TryParse(GetAttribute(nav, _ignoreIfUnreferenced), out setting);
            return setting != 0;
        }
        
        protected override void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            if (TaggedWithDisabledFeature(iterator.Current))
                return;
            
            string stubValue = GetAttribute(iterator.Current, _stub);
            // Parsing ignores case. A value that names no StubAction member makes Enum.Parse throw
            // ArgumentException.
            StubAction stubAction = string.IsNullOrEmpty(stubValue) ? StubAction.None : (StubAction)Enum.Parse(typeof(StubAction), stubValue, true);

            // Only methods without a stub action reach base.ProcessMethod. Stubbed ones are
            // handled entirely in ProcessStubbedMethod.
            if (stubAction == StubAction.None)
            {
                base.ProcessMethod(type, iterator);
                return;
            }

            ProcessStubbedMethod(type, iterator, stubAction);
        }

        void ProcessStubbedMethod(TypeDefinition type, XPathNodeIterator iterator, StubAction stub)
        {
            // Matching by signature and matching by name are independent. A method matched by both
            // is annotated twice with the same action.
            string signature = GetSignature(iterator.Current);
            if (!string.IsNullOrEmpty(signature))
            {
                MethodDefinition method = GetMethod(type, signature);
                if (method != null)
                    Annotations.SetStubbed(method, stub);
                else
                    AddUnresolveMarker(string.Format("T: {0}; M: {1}", type, signature));
            }

            string name = GetAttribute(iterator.Current, "name");

            if (!string.IsNullOrEmpty(name) && type.HasMethods)
            {
                // Every method with this name is stubbed, including all overloads.
                foreach (var m in type.Methods)
                {
                    if (m.Name == name)
                        Annotations.SetStubbed(m, stub);
                }
            }
        }

        protected override AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            var assemblyName = base.GetAssemblyName(nav);
            // Only a case-insensitive "true" sets the flag. Any other value leaves
            // IsWindowsRuntime as the base class produced it.
            var isWindowsRuntime = string.Equals(GetAttribute(nav, _windowsruntime), "true",
                StringComparison.CurrentCultureIgnoreCase);

            if (isWindowsRuntime)
                assemblyName.IsWindowsRuntime = true;
            
            return assemblyName;
        }

        public override string ToString()
        {
            // Prefixes "Unity" to the base description, which distinguishes this step in step
            // listings.
            return $"Unity{base.ToString()}";
        }
    }
}
