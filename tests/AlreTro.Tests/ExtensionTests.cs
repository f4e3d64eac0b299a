/*
 * Covers the options that add to a link run: i18n assembly selection, API descriptors, custom
 * steps with parameters, and snapshots of inputs and outputs. Each test writes its inputs into the
 * temporary folder from Linker.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Xunit;

namespace AlreTro.Tests
{
    public class ExtensionTests : Linker
    {
        [Fact]
        public void ChosenI18nAssembliesAreCopied()
        {
            // Three empty assemblies stand in the search folder. "-l=west" must copy I18N and
            // I18N.West but not I18N.CJK, and "-l=none" must copy neither.
            var search = Directory.CreateDirectory(Path.Combine(Dir, "i18n")).FullName;
            foreach (var name in new[] { "I18N", "I18N.West", "I18N.CJK" })
                AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new System.Version(1, 0)), name, ModuleKind.Dll).Write(Path.Combine(search, name + ".dll"));
            Assert.Equal(0, Run("-a=" + SampleDll, Runtime, "-d=" + search, OutArg, "-l=west").Code);
            Assert.Equal(new[] { "I18N.dll", "I18N.West.dll", "Sample.dll" }, Directory.GetFiles(Out).Select(Path.GetFileName).OrderBy(f => f));
            // The output folder is cleared so the second listing shows only what the second run
            // wrote.
            Directory.Delete(Out, true);
            Assert.Equal(0, Run("-a=" + SampleDll, Runtime, "-d=" + search, OutArg, "-l=none").Code);
            Assert.Equal(new[] { "Sample.dll" }, Directory.GetFiles(Out).Select(Path.GetFileName));
        }

        [Fact]
        public void ApiDescriptorKeepsWhatItLists()
        {
            var api = Path.Combine(Dir, "api.xml");
            // The descriptor names members of XmlKept and its nested Inner by signature. Sample is
            // linked, so besides those members only the property's accessors and backing field
            // remain.
            File.WriteAllText(api, @"<assemblies><assembly name=""Sample""><namespaces><namespace name=""Sample""><classes>
                <class name=""XmlKept""><fields><field name=""Field""/></fields><properties><property name=""Name""/></properties>
                <methods><method name=""System.Void M(System.Int32,System.String)""/></methods><constructors><constructor name=""System.Void .ctor()""/></constructors>
                <classes><class name=""Inner""><methods><method name=""System.Void I()""/></methods></class></classes></class>
                </classes></namespace></namespaces></assembly></assemblies>");
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, "-i=" + api).Code);
            var module = Output("Sample.dll");
            Assert.Equal(new[] { "get_Name", "set_Name", "M", ".ctor", "Field", "<Name>k__BackingField", "Name" }, Members(module, "Sample.XmlKept"));
            Assert.Equal(new[] { "I" }, Members(module, "Sample.XmlKept/Inner"));

            // An assembly named in the descriptor that cannot be found ends the run with code 1.
            File.WriteAllText(api, @"<assemblies><assembly name=""Gone""/></assemblies>");
            var (code, output) = Run("-a=" + SampleDll, Runtime, OutArg, "-i=" + api);
            Assert.Equal(1, code);
            Assert.Contains("'Gone", output);
        }

        /// <summary>
        /// Records the "color" parameter and whether Sample.dll already exists in the output
        /// folder, which shows where in the pipeline the step ran.
        /// </summary>
        public class RecordingStep : IStep
        {
            /// <summary>
            /// The list is static because the tool creates the step from its type name. The test
            /// clears it first so earlier runs leave nothing behind.
            /// </summary>
            public static readonly List<string> Seen = new List<string>();

            public void Process(LinkContext context) =>
                Seen.Add(context.GetParameter("color") + " " + File.Exists(Path.Combine(context.OutputDirectory, "Sample.dll")));
        }

        [Fact]
        public void CustomStepsRunWhereTheySayAndReadParameters()
        {
            // A step is given as "type name,assembly path". Prefixing "UnityOutputStep:" places it
            // relative to that step, while the plain form lets the tool choose where it runs.
            var step = typeof(RecordingStep).FullName + "," + typeof(RecordingStep).Assembly.Location;
            RecordingStep.Seen.Clear();
            Assert.Equal(0, Run("-a=" + SampleDll, Runtime, OutArg, "-s=UnityOutputStep:" + step, "-s=" + step, "-m=color=red").Code);
            // "red False" then "red True" shows that both steps read the -m parameter and that one
            // ran before Sample.dll was written and one after.
            Assert.Equal(new[] { "red False", "red True" }, RecordingStep.Seen);

            // An unknown step name to place against, or a type the assembly lacks, ends the run
            // with code 1 and names it.
            var (code, output) = Run("-a=" + SampleDll, Runtime, OutArg, "-s=NoSuchStep:" + step);
            Assert.Equal(1, code);
            Assert.Contains("NoSuchStep", output);
            (code, output) = Run("-a=" + SampleDll, Runtime, OutArg, "-s=Nope.Step," + typeof(RecordingStep).Assembly.Location);
            Assert.Equal(1, code);
            Assert.Contains("Nope.Step", output);
        }

        [Fact]
        public void SnapshotsCopyInputsAndOutputs()
        {
            var snapshots = Path.Combine(Dir, "snapshots");
            var xml = Xml("keep.xml", "<type fullname=\"Sample.Unused\"/>");
            // Two runs must produce two snapshot folders, and each run prints where it wrote its
            // snapshot.
            for (var run = 0; run < 2; run++)
            {
                var (code, output) = Run("-a=" + SampleDll, Runtime, OutArg, "-x=" + xml, "--enable-snapshot", "--snapshot-out=" + snapshots);
                Assert.Equal(0, code);
                Assert.Contains(snapshots, output);
            }
            var folders = Directory.GetDirectories(snapshots);
            Assert.Equal(2, folders.Length);
            // With ordinal ordering, "in/Sample.dll" sorts before "in/keep.xml" because 'S' comes
            // before 'k'.
            Assert.All(folders, f => Assert.Equal(new[] { "in/Sample.dll", "in/keep.xml", "out/Sample.dll" },
                Directory.GetFiles(f, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(f, p)).OrderBy(p => p, System.StringComparer.Ordinal)));
        }
    }
}
