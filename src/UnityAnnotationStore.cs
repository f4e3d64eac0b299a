/*
 * Extends the linker's annotation store with three lookups keyed by metadata object. These record
 * each assembly's symbol type next to its symbol reader, a stub action per member, and Windows
 * Runtime interfaces that may be overridden. Repeated stub requests for the same member are
 * merged, so the least invasive action wins.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        public UnityAnnotationStore(UnityLinkContext context) : base (context)
        {
        }

        /// <summary>
        /// Filled only through AddSymbolReader below; a later call for the same assembly replaces
        /// the earlier type.
        /// </summary>
        readonly Dictionary<AssemblyDefinition, SymbolType> symbol_types = new Dictionary<AssemblyDefinition, SymbolType>();
        public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader, SymbolType symbolType)
        {
            base.AddSymbolReader(assembly, symbolReader);
            symbol_types[assembly] = symbolType;
        }

        public bool GetSymbolType(AssemblyDefinition assembly, out SymbolType symbolType)
        {
            return symbol_types.TryGetValue(assembly, out symbolType);
        }

        readonly Dictionary<IMetadataTokenProvider, StubAction> markStubbed = new Dictionary<IMetadataTokenProvider, StubAction>();

        /// <summary>
        /// Example: marking a member IfNotUsed and then None leaves None stored.
        /// </summary>
        public void SetStubbed(IMetadataTokenProvider provider, StubAction action)
        {
            StubAction existingAction;
            if (markStubbed.TryGetValue(provider, out existingAction))
            {
                markStubbed[provider] = ChooseStubActionWhichChangesTheLeast(action, existingAction);
                return;
            }

            markStubbed.Add(provider, action);
        }

        public StubAction GetStubAction(IMetadataTokenProvider provider)
        {
            StubAction result;
            // Members never marked report None.
            if (!markStubbed.TryGetValue(provider, out result))
                return StubAction.None;
            return result;
        }

        public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens
        {
            // Exposes the live dictionary: adding a new entry with SetStubbed while enumerating
            // this throws InvalidOperationException.
            get { return markStubbed; }
        }

        /// <summary>
        /// Precedence is None, then IfNotUsed, then anything else. Equal values return unchanged.
        /// Two different values that are neither None nor IfNotUsed throw ArgumentException.
        /// </summary>
        public static StubAction ChooseStubActionWhichChangesTheLeast(StubAction leftAction, StubAction rightAction)
        {
            if (leftAction == rightAction)
                return leftAction;

            if (StubAction.None == leftAction)
                return leftAction;

            if (StubAction.None == rightAction)
                return rightAction;

            if (StubAction.IfNotUsed == leftAction)
                return leftAction;

            if (StubAction.IfNotUsed == rightAction)
                return rightAction;

            throw new ArgumentException(string.Format("Unhandled value cominbation of {0} and {1}", leftAction, rightAction));
        }

        /// <summary>
        /// A set, so adding the same type twice has no effect.
        /// </summary>
        readonly HashSet<TypeDefinition> overridableWindowsRuntimeInterfaces = new HashSet<TypeDefinition>();

        public void AddOverridableWindowsRuntimeInterface(TypeDefinition type)
        {
            overridableWindowsRuntimeInterfaces.Add(type);
        }

        public bool IsOverridableWindowsRuntimeInterface(TypeDefinition type)
        {
            return overridableWindowsRuntimeInterfaces.Contains(type);
        }
    }
}
