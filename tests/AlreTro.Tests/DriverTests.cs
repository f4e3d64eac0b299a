/*
 * Drives the tool in process through Run and checks its exit code, printed text and output folder
 * for help, version, rejected command lines, link and copy actions, missing inputs and the pause
 * file. Each test gets a fresh temporary folder from the Linker base class.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class DriverTests : Linker
    {
        [Theory]
        [InlineData]
        [InlineData("--help")]
        public void HelpListsVisibleOptions(params string[] args)
        {
            // The empty InlineData case shows that a run with no arguments prints help and exits
            // 0, just as --help does.
            var (code, output) = Run(args);
            Assert.Equal(0, code);
            Assert.Contains("--search-directory, -d", output);
            Assert.Contains("Add a directory where the linker will look for assemblies", output);
            // Options marked HideFromHelp must not be listed. Help prints each name after two
            // spaces and pads it, so "  --g " would only appear if a visible field were named g.
            Assert.DoesNotContain("--parameter", output);
            Assert.DoesNotContain("--skip-unresolved", output);
            Assert.DoesNotContain("  --g ", output);
            Assert.DoesNotContain("  --t ", output);
        }

        [Fact]
        public void VersionPrintsNameWithoutLinking()
        {
            // Since the output folder is never created, -v must print the name and stop before any
            // linking starts.
            var (code, output) = Run("-v", OutArg);
            Assert.Equal(0, code);
            Assert.StartsWith("AlreTro 1.0", output);
            Assert.False(Directory.Exists(Out));
        }

        [Theory]
        [InlineData("Unknown arguments", "--nonsense")]
        [InlineData("Please use --disable-regen-guid", "-g=true")]
        [InlineData("Please use --link-symbols", "-b=x")]
        [InlineData("Please use --disable-keep-facades", "--t=x")]
        [InlineData("The --dotnetprofile is required when --use-editor-options is used", "--use-editor-options")]
        [InlineData("The --dotnetruntime is required", "--use-editor-options", "--dotnetprofile=unityaot")]
        [InlineData("The --architecture is required", "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "--aggressive", "--platform=Windows")]
        [InlineData("The --platform is required", "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "--aggressive", "--architecture=x64")]
        [InlineData("not supported with the legacy mono profile `unity`", "--dotnetprofile=unity", "--aggressive")]
        [InlineData("The --include-profile-search-dirs can only be used", "--include-profile-search-dirs")]
        [InlineData("The --include-profile-descriptors can only be used", "--include-profile-descriptors")]
        [InlineData("Known profiles: unity, unityjit, unityaot", "--dotnetprofile=mono2")]
        [InlineData("Known names: Windows, Android", "--platform=Amiga")]
        [InlineData("Known names: x86, x64", "--architecture=sparc")]
        public void RejectedCommandLinesExplainAndFail(string message, params string[] args)
        {
            // Every rejection must exit non-zero with a readable message and no stack trace, whose
            // lines begin with "   at ". The known-profile and known-name lists come from
            // Profile.GetRuntimeProfile and OptionsHelpers.CreateInstanceWithName.
            var (code, output) = Run(args);
            Assert.NotEqual(0, code);
            Assert.Contains(message, output);
            Assert.DoesNotContain("   at ", output);
        }

        [Fact]
        public void ProgramIsLinkedFromItsEntryPoint()
        {
            // SampleExe gives Sample an entry point, so only what App.Main reaches survives. The
            // embedded descriptor is turned off so it cannot keep extra types.
            var (code, _) = Run("-a=" + SampleExe(), Runtime, OutArg, "--disable-embedded-link-xml");
            Assert.Equal(0, code);
            var module = Output("Sample.exe");
            // Members lists methods, then fields, properties and events, so each expected array
            // follows that order.
            Assert.Equal(new[] { "Value", ".ctor" }, Members(module, "Sample.Used"));
            Assert.Equal(new[] { "Area", "ToString", ".ctor" }, Members(module, "Sample.Circle"));
            Assert.Equal(new[] { "Area", ".ctor" }, Members(module, "Sample.Shape"));
            Assert.Null(module.GetType("Sample.Unused"));
            Assert.Null(module.GetType("Sample.XmlKept"));
        }

        [Fact]
        public void LibraryIsCopiedAndReferencesTakeTheCoreAction()
        {
            // -c=copy covers Sample's references, so System.Runtime and System.Private.CoreLib are
            // written as well; they are found in the runtime folder passed with -d. Sample.dll
            // itself must come out byte for byte.
            var (code, _) = Run("-a=" + SampleDll, Runtime, OutArg, "-c=copy");
            Assert.Equal(0, code);
            Assert.Equal(File.ReadAllBytes(SampleDll), File.ReadAllBytes(Path.Combine(Out, "Sample.dll")));
            Assert.True(File.Exists(Path.Combine(Out, "System.Runtime.dll")));
            Assert.True(File.Exists(Path.Combine(Out, "System.Private.CoreLib.dll")));
        }

        [Fact]
        public void PerAssemblyActionWinsAndDeleteWritesNothing()
        {
            // The per-assembly -p actions override -c=copy for the two named assemblies only, so
            // System.Collections is still written while neither named file appears.
            Assert.Equal(0, Run("-a=" + SampleDll, Runtime, OutArg, "-c=copy", "-p=delete:System.Runtime", "-p=skip:System.Private.CoreLib").Code);
            var files = Directory.GetFiles(Out).Select(Path.GetFileName).ToList();
            Assert.Contains("System.Collections.dll", files);
            Assert.DoesNotContain("System.Runtime.dll", files);
            Assert.DoesNotContain("System.Private.CoreLib.dll", files);
        }

        [Fact]
        public void MissingInputOrReferenceStopsTheRun()
        {
            // A missing input file ends the run with code 1 and names the file.
            var (code, output) = Run("-a=" + Path.Combine(Dir, "Nope.dll"), Runtime, OutArg);
            Assert.Equal(1, code);
            Assert.Contains("Nope.dll", output);
            (code, output) = Run("-a=" + SampleDll, OutArg, "--no-default-search-dirs");
            Assert.Equal(1, code);
            Assert.Contains("Failed to resolve assembly: 'System.Runtime", output);
        }

        [Fact]
        public async Task PauseWaitsForTheFileToBeDeletedAtStartAndEnd()
        {
            // The run goes on another task because it blocks while paused. The loop waits for the
            // pause file twice, checks the run has not finished, then deletes the file to let it
            // continue.
            var run = Task.Run(() => Run("-a=" + SampleDll, Runtime, OutArg, "--enable-pause"));
            var pauseFile = Path.Combine(Out, "AlreTro-DeleteToResume.txt");
            for (var pause = 0; pause < 2; pause++)
            {
                while (!File.Exists(pauseFile))
                    await Task.Delay(50);
                Assert.False(run.IsCompleted);
                File.Delete(pauseFile);
                await Task.Delay(1500);
            }
            // The run must finish with code 0 and write Sample.dll after both pauses are released.
            Assert.Equal(0, (await run).Code);
            Assert.True(File.Exists(Path.Combine(Out, "Sample.dll")));
        }
    }
}
