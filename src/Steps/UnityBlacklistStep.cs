/*
 * Makes blacklist handling read each embedded descriptor resource through the Unity-specific XML
 * resolve step, passing along the resource name and the owning assembly.
 */
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	public class UnityBlacklistStep : BlacklistStep
	{
		protected override IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
		{
			return new UnityResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly);
		}
	}
}
