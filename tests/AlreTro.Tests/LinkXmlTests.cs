/*
 * Checks how link XML descriptors are applied. Covered are type and member entries, missing names,
 * assembly-level attributes, stubbed methods, the descriptor embedded in Sample, and the profile
 * descriptors and editor options. Most runs link Sample with "-p=link:Sample" so that only kept
 * members survive.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class LinkXmlTests : Linker
    {
        [Fact]
        public void DescriptorsKeepWhatTheyNameAndWarnOfWhatIsMissing()
        {
            // Xml wraps this body in an assembly element for Sample. The field Nope and the type
            // Sample.Absent do not exist, which gives warnings but not a failure.
            var members = Xml("members.xml", @"<type fullname=""Sample.XmlKept"">
                <method signature=""System.Void M(System.Int32,System.String)""/><field name=""Field""/>
                <property signature=""System.String Name""/><event name=""Changed""/><field name=""Nope""/></type>
                <type fullname=""Sample.Absent""/>");
            Directory.CreateDirectory(Path.Combine(Dir, "descriptors"));
            // types.xml is moved into its own folder, so the -f option for a descriptor folder is
            // the only way it gets read.
            File.Move(Xml("types.xml", @"<type fullname=""Sample.XmlKept/Inner"" preserve=""methods""/><type fullname=""Sample.Unused""/>"), Path.Combine(Dir, "descriptors", "types.xml"));
            var (code, output) = Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, "-x=" + members, "-f=" + Path.Combine(Dir, "descriptors"));
            Assert.Equal(0, code);
            Assert.Contains("T: Sample.XmlKept; field: Nope", output);
            Assert.Contains("T: Sample.Absent", output);
            var module = Output("Sample.dll");
            // "Changed" appears twice because the event is listed after the fields, and its
            // backing field shares its name.
            Assert.Equal(new[] { "get_Name", "set_Name", "add_Changed", "remove_Changed", "M", "Field", "<Name>k__BackingField", "Changed", "Name", "Changed" }, Members(module, "Sample.XmlKept"));
            Assert.Equal(new[] { "I", ".ctor" }, Members(module, "Sample.XmlKept/Inner"));
            Assert.Equal(new[] { "M", ".ctor" }, Members(module, "Sample.Unused"));
            // Stubbed is named by no descriptor here, so it is removed.
            Assert.Null(module.GetType("Sample.Stubbed"));
        }

        [Fact]
        public void AssemblyElementRules()
        {
            // Xml wraps the body in Sample's assembly element. Closing it first and opening a new
            // one leaves a well-formed file that names an assembly called Missing, which must fail
            // the run and name both the assembly and the file.
            var missing = Xml("missing.xml", "</assembly><assembly fullname=\"Missing\">");
            var (code, output) = Run("-a=" + SampleDll, Runtime, OutArg, "-x=" + missing);
            Assert.Equal(1, code);
            Assert.Contains("Unable to find the file for the assembly named 'Missing", output);
            Assert.Contains(missing, output);

            var extra = Directory.CreateDirectory(Path.Combine(Dir, "extra")).FullName;
            // Extra holds one interface and is placed only in a search folder; Sample does not
            // reference it.
            var unreferenced = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Extra", new Version(1, 0)), "Extra", ModuleKind.Dll);
            unreferenced.MainModule.Types.Add(new TypeDefinition("E", "IKept", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract));
            unreferenced.Write(Path.Combine(extra, "Extra.dll"));
            // The Sample element is split around three assembly entries: a feature-gated type, an
            // ignorable missing assembly, an unreferenced assembly to preserve, and then Sample
            // again with XmlKept.
            var rules = Xml("rules.xml", @"<type fullname=""Sample.Unused"" feature=""off""/></assembly>
                <assembly fullname=""Missing"" ignoreIfMissing=""1""/><assembly fullname=""Extra"" ignoreIfUnreferenced=""1"" preserve=""all""/>
                <assembly fullname=""Sample"" ignoreIfUnreferenced=""1""><type fullname=""Sample.XmlKept""/>");
            // Disabling the feature "off" drops the Unused entry, and Missing causes no failure.
            // Extra is not written because nothing references it, while XmlKept survives because
            // Sample is an input.
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, "-d=" + extra, OutArg, "-x=" + rules, "--disable-preserve-feature=off").Code);
            Assert.Null(Output("Sample.dll").GetType("Sample.Unused"));
            Assert.NotNull(Output("Sample.dll").GetType("Sample.XmlKept"));
            Assert.False(File.Exists(Path.Combine(Out, "Extra.dll")));
        }

        [Fact]
        public void StubbedMethodsThrowWhenKept()
        {
            var stubs = Xml("stubs.xml", @"<type fullname=""Sample.Stubbed""><method name=""Always"" stub=""always""/>
                <method signature=""System.String IfNotUsed()"" stub=""ifnotused""/></type>");
            Assert.Equal(0, Run("-a=" + SampleExe(), Runtime, OutArg, "-x=" + stubs).Code);
            // The output is loaded into a collectible context that is unloaded at the end.
            // Reflection wraps the stub's exception in TargetInvocationException.
            var context = new AssemblyLoadContext("output", true);
            var stubbed = context.LoadFromAssemblyPath(Path.Combine(Out, "Sample.exe")).GetType("Sample.Stubbed");
            var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => stubbed.GetMethod("Always").Invoke(null, null));
            Assert.Equal("Error: called method that was explicitly stubbed by a link xml file", error.InnerException.Message);
            // IfNotUsed keeps its real body in this program and returns "real", while Always was
            // replaced by a throwing body.
            Assert.Equal("real", stubbed.GetMethod("IfNotUsed").Invoke(null, null));
            context.Unload();
        }

        [Fact]
        public void EmbeddedDescriptorIsAppliedAndStripped()
        {
            // By default Sample's embedded Embedded.xml keeps EmbeddedKept and the resource itself
            // is removed. --disable-strip-resources keeps the resource, and
            // --disable-embedded-link-xml ignores it, so EmbeddedKept goes.
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg).Code);
            Assert.NotNull(Output("Sample.dll").GetType("Sample.EmbeddedKept"));
            Assert.Empty(Output("Sample.dll").Resources);

            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, "--disable-strip-resources").Code);
            Assert.Equal("Embedded.xml", Output("Sample.dll").Resources.Single().Name);

            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, "--disable-embedded-link-xml").Code);
            Assert.Null(Output("Sample.dll").GetType("Sample.EmbeddedKept"));
        }

        [Fact]
        public void ProfileDescriptorsAndEditorOptions()
        {
            // No -d is passed, so System.Private.CoreLib must be found through the profile's
            // search directory, the running runtime's class library folder.
            var profile = new[] { "-a=" + SampleDll, "-p=link:Sample", OutArg, "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "--include-profile-search-dirs" };
            var (code, output) = RunProcess(profile.Concat(new[] { "--include-profile-descriptors", "-c=link" }).ToArray());
            Assert.True(code == 0, output);
            // With the profile descriptors and -c=link, ObjectHandle survives in the linked
            // corlib.
            Assert.NotNull(Output("System.Private.CoreLib.dll").GetType("System.Runtime.Remoting.ObjectHandle"));
            Assert.True(File.Exists(Path.Combine(Out, "System.Runtime.dll")));

            Directory.Delete(Out, true);
            (code, output) = RunProcess(profile.Concat(new[] { "--use-editor-options", "--aggressive", "--architecture=ARM64", "--platform=Linux" }).ToArray());
            Assert.True(code == 0, output);
            var corlib = Output("System.Private.CoreLib.dll");
            Assert.NotNull(corlib.GetType("System.Exception"));
            Assert.Null(corlib.GetType("System.Runtime.Remoting.ObjectHandle"));
            Assert.Null(corlib.GetType("System.Runtime.InteropServices.ComWrappers"));
            // System.Runtime.dll is not written in this run, unlike the profile-descriptor run
            // before it.
            Assert.False(File.Exists(Path.Combine(Out, "System.Runtime.dll")));
        }
    }
}
