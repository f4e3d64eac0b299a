/*
 * Shared marking helpers for resolve steps. Marking a field or method also marks its declaring
 * type, and every marked method is set to ForceParse. A property is kept by marking its accessors,
 * not the property itself.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlreTro.Steps
{
	public abstract class ResolveStep : IStep
	{
		public abstract void Process(LinkContext context);

		protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods)
		{
			foreach (var method in methods)
				MarkMethod(context, method);
		}

		protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields)
		{
			foreach (var field in fields)
				MarkField(context, field);
		}

		protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties)
		{
			foreach (var property in properties)
				MarkProperty(context, property);
		}

		private void MarkField(LinkContext context, FieldDefinition field)
		{
			context.Annotations.Mark(field.DeclaringType);
			context.Annotations.Mark(field);
		}

		protected void MarkMethod(LinkContext context, MethodDefinition method)
		{
			context.Annotations.Mark(method.DeclaringType);
			context.Annotations.Mark(method);
			context.Annotations.SetAction(method, MethodAction.ForceParse);
		}

		/// <summary>
		/// Methods arrive as a non-generic collection and are cast one at a time, so an element
		/// that is not a MethodDefinition throws. Each match is marked between a tracer Push of the
		/// predicate and a Pop, so the dependency is recorded against the predicate; each Push must
		/// have a matching Pop.
		/// </summary>
		protected void MarkMethodsIf(LinkContext context, ICollection methods, Func<MethodDefinition, bool> predicate)
		{
			foreach (MethodDefinition method in methods)
			{
				if (!predicate(method))
					continue;

				context.Tracer.Push(predicate, true);
				MarkMethod(context, method);
				context.Tracer.Pop();
			}
		}

		private void MarkProperty(LinkContext context, PropertyDefinition property)
		{
			if (property.SetMethod != null)
				MarkMethod(context, property.SetMethod);

			if (property.GetMethod != null)
				MarkMethod(context, property.GetMethod);
		}
	}
}
