using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
	/// <summary>
	/// Keeps every script component or scriptable object type, its parameterless constructor, all
	/// its methods and, transitively, every field the serializer would write.
	/// </summary>
	public class ResolveFromMonoBehaviours : ResolveStep, IStep
	{
		private UnityLinkContext _context;
		private Queue<FieldDefinition> _queuedSerializableFields = new Queue<FieldDefinition>();
		private HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

		public override void Process(LinkContext context)
		{
			_context = (UnityLinkContext)context;

			foreach (var assemblyDefinition in context.GetAssemblies())
			{
				// For the engine assembly itself and its module assemblies, only the MonoBehaviour
				// base type is kept here; their other component types are left to normal marking.
				var assemblyKeepsMonoBehaviourPublicMethods = assemblyDefinition.Name.Name == "UnityEngine" || (assemblyDefinition.Name.Name.StartsWith("UnityEngine.") && assemblyDefinition.Name.Name.EndsWith("Module"));
				foreach (var typeDefinition in assemblyDefinition.MainModule.AllDefinedTypes().Where(IsMonoBehaviourOrScriptableObject))
				{
					if (assemblyKeepsMonoBehaviourPublicMethods && typeDefinition.Name != "MonoBehaviour")
						continue;

					context.Annotations.Mark(typeDefinition);
					// Groups the marks below under this type in the dependency trace, so the
					// report shows why they were kept.
					using (new AnnotationsDependency(context.Tracer, typeDefinition))
					{
						MarkDefaultConstructor(typeDefinition);
						EnqueueAllFieldsOf(typeDefinition);

						MarkMethods(_context, typeDefinition.Methods);
					}
				}
				
				// The queue is drained per assembly; marking a field may enqueue the fields of its
				// type, and the shared processed set ends the walk on recursive or repeated types.
				while (_queuedSerializableFields.Any())
				{
					var field = _queuedSerializableFields.Dequeue();
					EnqueueAllFieldsOfPossibleNestedType(field.FieldType);
				}
			}
		}

		private void MarkDefaultConstructor(TypeDefinition typeDefinition)
		{
			// SingleOrDefault is safe because a type can declare at most one instance constructor
			// without parameters.
			var ctor = typeDefinition.Methods.SingleOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
			if (ctor != null)
				_context.Annotations.Mark(ctor);
		}

		private void EnqueueAllFieldsOfPossibleNestedType(TypeReference fieldType)
		{
			// Follow the rules for Unity serialization
			// "non-static, non-constant fields will be serialized, unless they have the NonSerialized attribute"
			foreach (var field in Utilities.AllFieldsOfPossibleNestedType(_context, fieldType, _processed))
				MarkAndQueueField(field);
		}

		private void EnqueueAllFieldsOf(TypeDefinition typeDefinition)
		{
			// Follow the rules for Unity serialization
			// "non-static, non-constant fields will be serialized, unless they have the NonSerialized attribute"
			foreach (var field in Utilities.AllFieldsOf(_context, typeDefinition, _processed))
				MarkAndQueueField(field);
		}

		/// <summary>
		/// The declaring type, the field and the field's resolved type are all kept so the
		/// serialized layout survives stripping.
		/// </summary>
		private void MarkAndQueueField(FieldDefinition field)
		{
			// The type implied by the field has to be retained
			_context.Annotations.Mark(field.DeclaringType);
			_context.Annotations.Mark(field);
			_context.Annotations.Mark(field.FieldType.Resolve());

			// Queue this field. It could be a class, in which case all of ITS fields need to be serialized
			_queuedSerializableFields.Enqueue(field);
		}

		/// <summary>
		/// Yields the type, then each base type up to the root. A base type that cannot be resolved
		/// stops stripping with an error rather than silently truncating the chain.
		/// </summary>
		private IEnumerable<TypeDefinition> HierarchyChainFor(TypeDefinition typeDefinition)
		{
			if (typeDefinition == null)
				yield break;

			yield return typeDefinition;

			if (typeDefinition.BaseType == null)
				yield break;

			var baseType = typeDefinition.BaseType.Resolve();
			if (baseType == null)
				throw new StrippingResolutionException(typeDefinition, _context.DotnetProfile);
			foreach (var baseTypeDefinition in HierarchyChainFor(baseType))
				yield return baseTypeDefinition;
		}

		private bool IsMonoBehaviourOrScriptableObject(TypeDefinition typeDefinition)
		{
			return Utilities.IsMonoBehaviourOrScriptableObject(_context, typeDefinition);
		}
	}
}
