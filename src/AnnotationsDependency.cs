/*
 * Scopes a tracer dependency: the constructor pushes dep onto the tracer and Dispose pops it, so a
 * using block brackets the work.
 */
using System;
using Mono.Linker;

namespace AlreTro
{
    public class AnnotationsDependency : IDisposable
    {
        Tracer _tracer;
        public AnnotationsDependency(Tracer tracer, object dep)
        {
            _tracer = tracer;
            tracer.Push(dep, true);
        }

        public void Dispose()
        {
            _tracer.Pop();
        }
    }
}
