using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    /// <summary>
    /// Runs the tool on the Sample library (or variants of it made with Cecil) into a fresh output
    /// folder and reads what it wrote.
    /// </summary>
    public abstract class Linker : IDisposable
    {
        protected static readonly string SampleDll = Path.Combine(AppContext.BaseDirectory, "Sample.dll");
        protected static readonly string Runtime = "-d=" + Path.GetDirectoryName(typeof(object).Assembly.Location);
        protected readonly string Dir = Directory.CreateTempSubdirectory("alretro").FullName;
        protected string Out => Path.Combine(Dir, "out");
        protected string OutArg => "-o=" + Out;

        public void Dispose() => Directory.Delete(Dir, true);

        /// <summary>Runs the driver as Program.Main does; returns its exit code and what it printed.</summary>
        protected (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            var (stdout, stderr) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                return (new UnityDriver(args).RunDriver(), output.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        /// <summary>Runs the built tool as its own process, as the README's start command does.</summary>
        protected (int Code, string Output) RunProcess(params string[] args)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "AlreTro.csproj")))
                root = Path.GetDirectoryName(root);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(root, "src", "bin", "AlreTro.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>Writes a changed copy of Sample.dll under the given name into the temp folder.</summary>
        protected string Variant(string name, Action<ModuleDefinition> change)
        {
            var module = ModuleDefinition.ReadModule(SampleDll);
            change(module);
            var file = Path.Combine(Dir, name);
            module.Write(file);
            return file;
        }

        /// <summary>Sample as a program whose entry point is App.Main.</summary>
        protected string SampleExe() => Variant("Sample.dll", m =>
        {
            m.Kind = ModuleKind.Console;
            m.EntryPoint = m.GetType("Sample.App").Methods.Single(x => x.Name == "Main");
        });

        protected string Xml(string name, string body)
        {
            var file = Path.Combine(Dir, name);
            File.WriteAllText(file, "<linker><assembly fullname=\"Sample\">" + body + "</assembly></linker>");
            return file;
        }

        protected ModuleDefinition Output(string file) => ModuleDefinition.ReadModule(Path.Combine(Out, file));

        protected static string[] Members(ModuleDefinition module, string type)
        {
            var t = module.GetType(type);
            return t == null ? null : t.Methods.Select(m => m.Name).Concat(t.Fields.Select(f => f.Name)).Concat(t.Properties.Select(p => p.Name)).Concat(t.Events.Select(e => e.Name)).ToArray();
        }
    }
}
