/*
 * Checks the options that shape what gets written: symbol files, module IDs, facades, unused
 * attribute types, security data, and unresolved references. Most runs link Sample so the effect
 * of each option can be read from the linked Sample.dll.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class OutputOptionTests : Linker
    {
        [Fact]
        public void SymbolsAreLinkedOnlyWhenAsked()
        {
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg).Code);
            // No pdb is written unless --link-symbols is given.
            Assert.False(File.Exists(Path.Combine(Out, "Sample.pdb")));

            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, "--link-symbols").Code);
            // The linked module is read with its symbols to prove they still map Members.Method
            // back to Sample.cs.
            var module = ModuleDefinition.ReadModule(Path.Combine(Out, "Sample.dll"), new ReaderParameters { ReadSymbols = true });
            var value = module.GetType("Sample.Members").Methods.Single(m => m.Name == "Method");
            Assert.EndsWith("Sample.cs", value.DebugInformation.SequencePoints.First().Document.Url);

            Directory.Delete(Out, true);
            Assert.Equal(0, Run("-a=" + SampleDll, Runtime, OutArg, "--link-symbols").Code);
            // Without "-p=link:Sample", Sample is copied, so its pdb must match the input pdb byte
            // for byte.
            Assert.Equal(File.ReadAllBytes(Path.ChangeExtension(SampleDll, ".pdb")), File.ReadAllBytes(Path.Combine(Out, "Sample.pdb")));
        }

        [Fact]
        public void LinkedModulesGetNewIdsUnlessDisabled()
        {
            // The input's Mvid is the baseline. Linking gives the output a new one unless
            // --disable-regen-guid is passed.
            var input = ModuleDefinition.ReadModule(SampleDll).Mvid;
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg).Code);
            Assert.NotEqual(input, Output("Sample.dll").Mvid);
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, "--disable-regen-guid").Code);
            Assert.Equal(input, Output("Sample.dll").Mvid);
        }

        [Fact]
        public void FacadesAreKeptUnlessDisabled()
        {
            // The facade has no types of its own, only a forwarder of Sample.Used to Sample, and
            // it is linked with "-p=link:Facade".
            var facade = ModuleDefinition.CreateModule("Facade", ModuleKind.Dll);
            var sample = new AssemblyNameReference("Sample", new System.Version(1, 0, 0, 0));
            facade.AssemblyReferences.Add(sample);
            facade.ExportedTypes.Add(new ExportedType("Sample", "Used", facade, sample) { Attributes = TypeAttributes.Forwarder });
            facade.Write(Path.Combine(Dir, "Facade.dll"));
            var args = new[] { "-a=" + SampleDll, "-a=" + Path.Combine(Dir, "Facade.dll"), "-p=link:Facade", Runtime, OutArg };
            Assert.Equal(0, Run(args).Code);
            Assert.True(File.Exists(Path.Combine(Out, "Facade.dll")));
            Directory.Delete(Out, true);
            // --disable-keep-facades must drop the facade file from the output.
            Assert.Equal(0, Run(args.Append("--disable-keep-facades").ToArray()).Code);
            Assert.False(File.Exists(Path.Combine(Out, "Facade.dll")));
        }

        [Fact]
        public void UsedAttributesOnlyDropsUnusedAttributeTypes()
        {
            Assert.Equal(0, Run("-a=" + SampleExe(), Runtime, OutArg).Code);
            // Single() also checks that Used carries exactly one attribute in the default run.
            Assert.Equal("MarkerAttribute", Output("Sample.exe").GetType("Sample.Used").CustomAttributes.Single().AttributeType.Name);
            // --used-attrs-only removes the marker from Used and deletes the MarkerAttribute type
            // itself.
            Assert.Equal(0, Run("-a=" + SampleExe(), Runtime, OutArg, "--used-attrs-only").Code);
            Assert.Empty(Output("Sample.exe").GetType("Sample.Used").CustomAttributes);
            Assert.Null(Output("Sample.exe").GetType("Sample.MarkerAttribute"));
        }

        [Fact]
        public void SecurityIsStrippedWhenAsked()
        {
            // The descriptor keeps Sample.Secure whole, so its method M survives in both runs.
            var keep = "-x=" + Xml("secure.xml", "<type fullname=\"Sample.Secure\"/>");
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, keep).Code);
            var method = Output("Sample.dll").GetType("Sample.Secure").Methods.Single(m => m.Name == "M");
            Assert.True(method.HasSecurityDeclarations && method.HasCustomAttributes);
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg, keep, "--strip-security").Code);
            var secure = Output("Sample.dll").GetType("Sample.Secure");
            method = secure.Methods.Single(m => m.Name == "M");
            // --strip-security must clear the security declarations and the custom attributes from
            // both the type and M.
            Assert.False(secure.HasCustomAttributes || method.HasSecurityDeclarations || method.HasCustomAttributes);
        }

        [Fact]
        public void UnresolvedReferencesStopTheRunUnlessSkipped()
        {
            // Variant writes the copy under the name Sample.dll, so "-p=link:Sample" still
            // applies. The added reference to Missing cannot resolve and ends the run with code 1.
            var library = Variant("Sample.dll", m => m.AssemblyReferences.Add(new AssemblyNameReference("Missing", new System.Version(1, 0))));
            var (code, output) = Run("-a=" + library, "-p=link:Sample", Runtime, OutArg);
            Assert.Equal(1, code);
            Assert.Contains("Failed to resolve assembly: 'Missing", output);
            // --skip-unresolved lets the run finish, and the embedded descriptor is still applied,
            // since EmbeddedKept is present.
            Assert.Equal(0, Run("-a=" + library, "-p=link:Sample", Runtime, OutArg, "--skip-unresolved").Code);
            Assert.NotNull(Output("Sample.dll").GetType("Sample.EmbeddedKept"));
        }
    }
}
