/*
 * Turns a command line into a linking run. LinkerOptions parses the arguments, CreateContext
 * builds a resolver and a UnityLinkContext from them, and AddSteps fills the context's pipeline,
 * which RunDriver then processes. The steps run in a fixed order: load inputs and references,
 * apply link xml and API descriptors and attribute roots, then mark, stub, sweep, write output and
 * write the report; custom steps are appended or inserted last. _linkXmlFiles is filled by
 * CreateContext and read by AddSteps and, after the run, by TakeSnapshot, so CreateContext has to
 * run before either. Any exception ends the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using AlreTro.Steps;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.Options;

namespace AlreTro
{
    /// <summary>
    /// Parses the command line, builds the context and the pipeline of steps from the options and
    /// runs it.
    /// </summary>
    public class UnityDriver
    {
        readonly string[] _args;
        /// <summary>
        /// Holds the include files followed by every *.xml file found directly in each descriptor
        /// directory that exists. CreateContext sets it.
        /// </summary>
        List<string> _linkXmlFiles;

        public UnityDriver(string[] args)
        {
            _args = args;
        }

        /// <summary>
        /// Returns the exit code: 0 after the help, the version or a finished run, 1 for a rejected
        /// command line or a failed run, whose message is printed without a stack trace.
        /// </summary>
        public int RunDriver()
        {
            try
            {
                if (!LinkerOptions.InitAndSetup(_args))
                    return OptionsParser.HelpRequested(_args) || _args.Length == 0 ? 0 : 1;
                if (LinkerOptions.Version)
                {
                    var name = typeof(UnityDriver).Assembly.GetName();
                    Console.WriteLine("{0} {1}", name.Name, name.Version);
                    return 0;
                }
                // This has to be set before CreateContext, which reads Out for both the output
                // directory and the default dependencies file.
                if (LinkerOptions.Out == null)
                    LinkerOptions.Out = "output".ToNPath();
                Pauser.PauseIfEnabled();
                var context = CreateContext();
                context.Pipeline.Process(context);
                // This is reached only when the pipeline threw nothing, since an exception jumps
                // straight to the catch.
                if (LinkerOptions.EnableSnapshot)
                    TakeSnapshot();
                Pauser.PauseIfEnabled();
                return 0;
            }
            catch (Exception e)
            {
                // A StrippingResolutionException printed its message as it was built.
                if (!(e is StrippingResolutionException))
                    Console.Error.WriteLine("Error: {0}", e.Message);
                return 1;
            }
        }

        UnityLinkContext CreateContext()
        {
            // IgnoreUnresolved is set here and again on the context. MarkStep reads the context's
            // copy to pass over unresolved references instead of throwing.
            var resolver = new UnityAssemblyResolver { IgnoreUnresolved = LinkerOptions.SkipUnresolved };
            // The working directory and its bin folder are added ahead of any directories given on
            // the command line.
            if (!LinkerOptions.NoDefaultSearchDirs)
            {
                resolver.AddSearchDirectory(".");
                resolver.AddSearchDirectory("bin");
            }
            foreach (var directory in LinkerOptions.SearchDirectory ?? new List<NPath>())
                resolver.AddSearchDirectory(directory);

            var context = new UnityLinkContext(new Pipeline(), resolver)
            {
                OutputDirectory = LinkerOptions.Out,
                CoreAction = LinkerOptions.CoreAction,
                LinkSymbols = LinkerOptions.LinkSymbols,
                RegenerateGuid = !LinkerOptions.DisableRegenGuid,
                KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades,
                KeepUsedAttributeTypesOnly = LinkerOptions.UsedAttrsOnly,
                StripSecurity = LinkerOptions.StripSecurity,
                StripResources = !LinkerOptions.DisableStripResources,
                IgnoreUnresolved = LinkerOptions.SkipUnresolved,
                DotnetProfile = LinkerOptions.Dotnetprofile
            };
            // This can only be set once the context exists, because the reader parameters come
            // from it.
            resolver.ReaderParameters = context.ReaderParameters;
            context.DontPreserveFeatures.UnionWith(LinkerOptions.DisablePreserveFeature ?? new List<string>());
            foreach (var action in LinkerOptions.AdditionalAction ?? new string[0])
            {
                // The split stops after the first colon. For example, "copy:Foo" stores
                // AssemblyAction.Copy under "Foo", parsed case-insensitively. An unknown action
                // name makes Enum.Parse throw, which ends the run with 1.
                var parts = action.Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                    throw new ArgumentException(string.Format("The action `{0}` is not of the form ACTION:AssemblyName", action));
                context.Actions[parts[1]] = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), parts[0], true);
            }
            foreach (var parameter in LinkerOptions.Parameter ?? new string[0])
            {
                // "a=b=c" sets a to "b=c", and a bare "flag" sets flag to the empty string.
                var parts = parameter.Split(new[] { '=' }, 2);
                context.SetParameter(parts[0], parts.Length > 1 ? parts[1] : "");
            }

            // The tracer runs for a dependency dump or a report. Without an explicit file, it
            // writes to the output directory: the report's compressed file name when reporting is
            // on, otherwise linker-dependencies.xml.gz.
            context.Tracer.Enabled = LinkerOptions.DumpDependencies || LinkerOptions.EnableReport;
            context.Tracer.ReducedTracing = LinkerOptions.ReducedTracing;
            context.Tracer.DependenciesFileName = LinkerOptions.DependenciesFile
                ?? LinkerOptions.Out.Combine(LinkerOptions.EnableReport ? ReportGenerationStep.CompressedReportFileName : "linker-dependencies.xml.gz");

            _linkXmlFiles = (LinkerOptions.IncludeLinkXml ?? new List<NPath>()).Select(f => (string)f)
                .Concat((LinkerOptions.DescriptorDirectory ?? new List<NPath>()).Where(d => d.DirectoryExists()).SelectMany(d => Directory.GetFiles(d, "*.xml")))
                .ToList();
            AddSteps(context.Pipeline);
            return context;
        }

        void AddSteps(Pipeline pipeline)
        {
            // Each input gets its own step, and these come first so every later step sees the
            // inputs loaded.
            foreach (var assembly in LinkerOptions.IncludeAssembly ?? new NPath[0])
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly));
            pipeline.AppendStep(new LoadI18nAssemblies(ParseI18n(LinkerOptions.I18n ?? "all")));
            pipeline.AppendStep(new LoadReferencesStep());
            // The embedded link xml step runs before the file steps. It queues its own steps just
            // ahead of MarkStep.
            if (!LinkerOptions.DisableEmbeddedLinkXml)
                pipeline.AppendStep(new UnityBlacklistStep());
            foreach (var file in _linkXmlFiles)
                pipeline.AppendStep(new UnityResolveFromXmlStep(file));
            foreach (var file in LinkerOptions.IncludeXApi ?? new string[0])
                pipeline.AppendStep(new ResolveFromXApiStep(new XPathDocument(file)));
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new ResolveFromMonoBehaviours());
            // MarkStep reads the marks left by every earlier rooting step, so it has to follow
            // them. Stubbing, sweeping and output all act on its result.
            pipeline.AppendStep(new MarkStep());
            pipeline.AppendStep(new StubifyStep());
            pipeline.AppendStep(new SweepStep());
            pipeline.AppendStep(new UnityOutputStep());
            pipeline.AppendStep(new ReportGenerationStep());
            // Custom steps are added after all built-in ones, so a BEFORE prefix can name any
            // built-in step.
            foreach (var customStep in LinkerOptions.CustomStep ?? new string[0])
                AddCustomStep(pipeline, customStep);
        }

        static I18nAssemblies ParseI18n(string list)
        {
            // A list such as "a, b" is split on commas, each name trimmed and parsed
            // case-insensitively, and the flags ORed together starting from None. "none" adds
            // nothing, so "none" alone yields None, and an unknown name makes Enum.Parse throw.
            return list.Split(',').Select(n => n.Trim()).Aggregate(I18nAssemblies.None, (all, n) => all | (n == "none" ? I18nAssemblies.None : (I18nAssemblies)Enum.Parse(typeof(I18nAssemblies), n, true)));
        }

        /// <summary>
        /// `Namespace.Type,AssemblyFile` runs at the end; `BEFORE:Namespace.Type,AssemblyFile`
        /// runs just before the step whose class is named BEFORE.
        /// </summary>
        static void AddCustomStep(Pipeline pipeline, string customStep)
        {
            // For "MarkStep:My.Step,steps.dll", parts[0] is "MarkStep" and the type My.Step is
            // loaded from the full path of steps.dll. Without a colon there is one part and the
            // step is appended.
            var parts = customStep.Split(new[] { ':' }, 2);
            var typeName = parts[parts.Length - 1].Split(new[] { ',' }, 2);
            var type = typeName.Length == 2 ? Assembly.LoadFrom(Path.GetFullPath(typeName[1].Trim())).GetType(typeName[0].Trim()) : null;
            if (type == null || !typeof(IStep).IsAssignableFrom(type))
                throw new ArgumentException(string.Format("The custom step type `{0}` was not found or is not a step", parts[parts.Length - 1]));
            // The type needs a public parameterless constructor; otherwise Activator throws and
            // the run ends with 1.
            var step = (IStep)Activator.CreateInstance(type);
            if (parts.Length == 1)
            {
                pipeline.AppendStep(step);
                return;
            }
            // The match is on the simple class name, and the first step in pipeline order with
            // that name wins.
            var target = pipeline.GetSteps().FirstOrDefault(s => s.GetType().Name == parts[0]);
            if (target == null)
                throw new ArgumentException(string.Format("The step `{0}` named by the custom step `{1}` is not in the pipeline", parts[0], customStep));
            pipeline.AddStepBefore(target, step);
        }

        /// <summary>
        /// Copies the inputs and link xml files into in/ and the output folder's files into out/ of a
        /// new folder under the snapshot folder, and prints that folder.
        /// </summary>
        void TakeSnapshot()
        {
            // The folder name is a local timestamp to the second followed by the first 8 hex
            // digits of a new GUID, so two snapshots taken in the same second get different
            // folders.
            var root = LinkerOptions.SnapshotOut ?? Path.Combine(Path.GetTempPath(), "AlreTro", "Snapshots");
            var snapshot = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8));
            CopyFiles((LinkerOptions.IncludeAssembly ?? new NPath[0]).Select(a => (string)a).Concat(_linkXmlFiles), Path.Combine(snapshot, "in"));
            // Only the files directly in the output directory are copied, not its subfolders.
            CopyFiles(Directory.GetFiles(LinkerOptions.Out), Path.Combine(snapshot, "out"));
            Console.WriteLine("Snapshot written to {0}", snapshot);
        }

        static void CopyFiles(IEnumerable<string> files, string directory)
        {
            Directory.CreateDirectory(directory);
            foreach (var file in files)
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)), true);
        }
    }
}
