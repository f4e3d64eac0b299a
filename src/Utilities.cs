using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
    /// <summary>
    /// The rules for script components and the fields the serializer writes.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// True for UnityEngine.MonoBehaviour, UnityEngine.ScriptableObject and every type derived
        /// from them at any depth. A base type that cannot be resolved stops the run.
        /// </summary>
        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition typeDefinition)
        {
            for (TypeReference current = typeDefinition; current != null;)
            {
                if (current.FullName == "UnityEngine.MonoBehaviour" || current.FullName == "UnityEngine.ScriptableObject")
                    return true;
                TypeDefinition resolved;
                try
                {
                    resolved = current.Resolve();
                }
                catch (AssemblyResolutionException)
                {
                    resolved = null;
                }
                if (resolved == null)
                    throw new StrippingResolutionBaseTypeException(current, typeDefinition, context.DotnetProfile);
                current = resolved.BaseType;
            }
            return false;
        }

        /// <summary>
        /// The non-static, non-constant fields without [NonSerialized] of the type and its base
        /// types; nothing when the type was processed before.
        /// </summary>
        public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed)
        {
            if (typeDefinition == null || !processed.Add(typeDefinition))
                yield break;
            for (var current = typeDefinition; current != null; current = current.BaseType?.Resolve())
            {
                foreach (var field in current.Fields.Where(f => !f.IsStatic && !f.IsLiteral && !f.IsNotSerialized))
                    yield return field;
            }
        }

        /// <summary>
        /// For a field type that is, or holds as array element or List&lt;T&gt; argument, a
        /// [Serializable] class or struct of a loaded assembly: that type's fields by AllFieldsOf.
        /// </summary>
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> processed)
        {
            if (fieldType is ArrayType array)
                fieldType = array.ElementType;
            else if (fieldType is GenericInstanceType instance && instance.ElementType.FullName == "System.Collections.Generic.List`1")
                fieldType = instance.GenericArguments[0];
            var definition = fieldType.Resolve();
            if (definition == null || !definition.IsSerializable || definition.IsEnum || definition.IsInterface || !context.GetAssemblies().Contains(definition.Module.Assembly))
                return Enumerable.Empty<FieldDefinition>();
            return AllFieldsOf(context, definition, processed);
        }
    }
}
