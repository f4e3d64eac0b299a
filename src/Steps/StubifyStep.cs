/*
 * Replaces the bodies of stubbed methods with code that throws an Exception carrying a fixed
 * message. Each stubbed method token is filtered by whether it is marked, by its stub action and
 * by the preservation of its nearest preserved enclosing type, then rewritten. The exception
 * constructor reference is resolved once per module and reused.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreTro.Steps
{
	internal class StubifyStep : BaseUnityStep
	{
		/// <summary>
		/// Recreated by Initialize at the start of each Process, so cached references never carry
		/// over between runs.
		/// </summary>
		private Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

		protected override void Process()
		{
			Initialize();
			ProcessStubbedMethods();
		}

		private void Initialize()
		{
			_importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
		}

		private void ProcessStubbedMethods()
		{
			foreach (var stubToken in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
			{
				// A method still marked as used keeps its body when its action is IfNotUsed.
				// NotSpecial is skipped whether or not the method is marked, so every other action
				// stubs even a marked method.
				if (Annotations.IsMarked(stubToken.Key))
				{
					if (stubToken.Value == StubAction.IfNotUsed)
						continue;
				}
				if (stubToken.Value == StubAction.NotSpecial)
					continue;

				var method = (MethodDefinition)stubToken.Key;

				var preservation = GetFirstPreservation(method.DeclaringType);
				// A nearest preservation of All or Methods protects the method; Nothing, or any
				// other preservation such as fields only, lets it be stubbed.
				switch (preservation)
				{
					case TypePreserve.All:
					case TypePreserve.Methods:
						continue;
				}

				StubifyMethod(method);
			}
		}

		private void StubifyMethod(MethodDefinition method)
		{
			// Methods without a body, such as abstract or extern ones, are left unchanged.
			if (!method.HasBody)
				return;

			method.Body.Instructions.Clear();
			method.Body.ExceptionHandlers.Clear();
			method.Body.Variables.Clear();
			// Debug sequence points and scopes refer to the removed instructions and locals, so
			// they are cleared as well, and the scope is dropped entirely.
			if (method.DebugInformation != null)
			{
				method.DebugInformation.SequencePoints.Clear();
				if (method.DebugInformation.Scope != null)
				{
					method.DebugInformation.Scope.Variables.Clear();
					method.DebugInformation.Scope.Constants.Clear();
					method.DebugInformation.Scope = null;
				}
			}

			var il = method.Body.GetILProcessor();
			// The message string is pushed, the one-parameter Exception constructor consumes it,
			// and the new exception is thrown, leaving the stack empty.
			method.Body.Instructions.Add(il.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
			method.Body.Instructions.Add(il.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
			method.Body.Instructions.Add(il.Create(OpCodes.Throw));
		}

		/// <summary>
		/// Caches one Exception constructor reference per module so each module imports it once.
		/// Inside the core library itself the definition is used directly, since importing is not
		/// needed there. A core library that forwards System.Exception (a facade) leads to the
		/// assembly that defines it.
		/// </summary>
		private MethodReference GetImportedExceptionCtor(TypeDefinition type)
		{
			MethodReference importedExceptionCtor;

			if (_importedExceptionCtors.TryGetValue(type.Module, out importedExceptionCtor))
				return importedExceptionCtor;

			var corlib = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
			var exceptionType = corlib.MainModule.GetType("System.Exception") ?? corlib.MainModule.ExportedTypes.FirstOrDefault(t => t.FullName == "System.Exception")?.Resolve();
			if (exceptionType == null)
				throw new InvalidOperationException(string.Format("Unable to resolve System.Exception in {0}", corlib.Name.Name));

			var exceptionCtor = exceptionType.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);
			if (exceptionCtor.DeclaringType.Module == type.Module)
			{
				_importedExceptionCtors.Add(type.Module, exceptionCtor);
				return exceptionCtor;
			}

			importedExceptionCtor = type.Module.ImportReference(exceptionCtor);
			_importedExceptionCtors.Add(type.Module, importedExceptionCtor);
			return importedExceptionCtor;
		}

		/// <summary>
		/// Walks outward through declaring types and returns the first preservation it finds, so a
		/// preserved inner type shadows its outer types. For example, an inner type preserved for
		/// fields only, inside an outer type preserved as All, yields the fields-only value.
		/// </summary>
		private TypePreserve GetFirstPreservation(TypeDefinition type)
		{
			if (Annotations.IsPreserved(type))
				return Annotations.GetPreserve(type);

			if (type.DeclaringType == null)
				return TypePreserve.Nothing;

			return GetFirstPreservation(type.DeclaringType);
		}
	}
}
