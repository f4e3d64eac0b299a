using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	/// <summary>
	/// A step that runs in a UnityLinkContext and sees its annotation store and tracer.
	/// </summary>
	public abstract class BaseUnityStep : BaseStep
	{
		public new UnityLinkContext Context => (UnityLinkContext)base.Context;

		public new UnityAnnotationStore Annotations => Context.Annotations;

		protected Tracer Tracer => Context.Tracer;
	}
}
