/*
 * Marks what a preserve attribute asks to keep. A type that carries it, or every type in an
 * assembly that carries it, is kept together with its parameterless constructor and its nested
 * types. Individually attributed methods, fields and properties are kept along with their
 * declaring types.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
	internal class ResolveFromPreserveAttribute : ResolveStep
	{
		public override void Process(LinkContext context)
		{
			foreach (var assemblyDefinition in context.GetAssemblies())
			{
				bool hasAssemblyPreserveAttribute = HasPreserveAttribute(assemblyDefinition);

				foreach (var typeDefinition in assemblyDefinition.MainModule.Types)
					ProcessType(typeDefinition, context, hasAssemblyPreserveAttribute);
			}
		}

		private void ProcessType(TypeDefinition type, LinkContext context, bool assemblyHasPreserveAttribute)
		{
			// The assembly-level flag is passed down to nested types, so an attributed assembly
			// preserves types at every nesting depth.
			bool typeShouldBePreserved = (HasPreserveAttribute(type) || assemblyHasPreserveAttribute);
			if (typeShouldBePreserved)
				MarkTypeForPreserveAttribute(type, context);

			MarkMethods(context, type.Methods.Where(HasPreserveAttribute));
			MarkFields(context, type.Fields.Where(HasPreserveAttribute));
			MarkProperties(context, type.Properties.Where(HasPreserveAttribute));

			// Nested types are visited even when the outer type is not preserved, so attributed
			// members inside them are still found.
			foreach (var nestedType in type.NestedTypes)
				ProcessType(nestedType, context, assemblyHasPreserveAttribute);
		}

		protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
		{
			if (type == null || !type.HasMethods)
				return;

			MarkMethodsIf(context,
				type.Methods,
				method => method.IsConstructor && !method.IsStatic && !method.HasParameters);
		}

		private void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
		{
			context.Annotations.Mark(type);
			MarkDefaultConstructor(type, context);

			foreach (var nestedType in type.NestedTypes)
				MarkTypeForPreserveAttribute(nestedType, context);
		}

		private static bool HasPreserveAttribute(ICustomAttributeProvider provider)
		{
			return provider.CustomAttributes.Any(c => IsPreserveAttribute(c.AttributeType));
		}

		public static bool IsPreserveAttribute(TypeReference attributeType)
		{
			// The name is compared without its namespace, so any PreserveAttribute matches.
			// Otherwise the base-class chain is walked, so a class deriving from a
			// PreserveAttribute subclass matches two levels up. A type that cannot be resolved
			// ends the walk with false.
			if (attributeType.Name == "PreserveAttribute")
				return true;

			var derivedAttributeDefinition = attributeType.Resolve();
			if (derivedAttributeDefinition == null)
				return false;

			var baseAttribute = derivedAttributeDefinition.BaseType;
			return baseAttribute != null && IsPreserveAttribute(baseAttribute);
		}
	}
}
