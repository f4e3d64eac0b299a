/*
 * Links Sample.dll with "-p=link:Sample" and inspects the output module through Cecil to see which
 * types and members survive. Roots come from preserve-style attributes on types and members, from
 * the same attribute applied to the whole assembly, and from fields of types derived from the
 * UnityEngine bases. Variant makes an edited copy of the library before linking, and the last case
 * expects the run to fail with a specific message.
 */
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class RootTests : Linker
    {
        [Fact]
        public void PreserveAttributesKeepTypesAndMembers()
        {
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg).Code);
            var module = Output("Sample.dll");
            // Arrays are compared element by element, so the member names must come back in this
            // exact order; NotKept is expected to be gone.
            Assert.Equal(new[] { ".ctor" }, Members(module, "Sample.PreservedType"));
            Assert.Equal(new[] { ".ctor" }, Members(module, "Sample.PreservedType/Nested"));
            // A preserved auto-property keeps its getter, setter, backing field and the property
            // itself, while the unmarked Gone is removed.
            Assert.Equal(new[] { "Method", "get_Property", "set_Property", "Field", "<Property>k__BackingField", "Property" }, Members(module, "Sample.Members"));
            Assert.NotNull(module.GetType("Sample.KeepAttribute"));
            Assert.Null(module.GetType("Sample.Unused"));
        }

        [Fact]
        public void AssemblyPreserveAttributeKeepsEveryType()
        {
            // Methods.Single() picks PreserveAttribute's only method, its parameterless
            // constructor, which becomes an assembly-level attribute.
            var library = Variant("Sample.dll", m => m.Assembly.CustomAttributes.Add(new CustomAttribute(m.GetType("Sample.PreserveAttribute").Methods.Single())));
            Assert.Equal(0, Run("-a=" + library, "-p=link:Sample", Runtime, OutArg).Code);
            // With the attribute on the assembly, even the unreferenced Sample.Unused stays,
            // though only its constructor and not M.
            Assert.Equal(new[] { ".ctor" }, Members(Output("Sample.dll"), "Sample.Unused"));
        }

        [Fact]
        public void ScriptComponentsKeepWhatTheSerializerWrites()
        {
            Assert.Equal(0, Run("-a=" + SampleDll, "-p=link:Sample", Runtime, OutArg).Code);
            var module = Output("Sample.dll");
            // Player keeps Update, its constructor and the three serialized fields, while cache,
            // the static count and the const Max are dropped.
            Assert.Equal(new[] { "Update", ".ctor", "stats", "items", "weapons" }, Members(module, "Game.Player"));
            Assert.Equal(new[] { ".ctor", "volume" }, Members(module, "Game.Settings"));
            // Stats loses both its constructor and the [NonSerialized] temp field.
            Assert.Equal(new[] { "hp", "deep" }, Members(module, "Game.Stats"));
            Assert.Equal(new[] { "depth" }, Members(module, "Game.Deep"));
            Assert.Equal(new[] { "id" }, Members(module, "Game.Item"));
            Assert.Equal(new[] { "damage" }, Members(module, "Game.Weapon"));
            // Cache is reached only through a [NonSerialized] field, so the whole type must be
            // removed.
            Assert.Null(module.GetType("Game.Cache"));
        }

        [Fact]
        public void UnresolvedBaseTypeStopsTheRun()
        {
            var library = Variant("Sample.dll", m =>
            {
                var missing = new AssemblyNameReference("Missing", new System.Version(1, 0));
                m.AssemblyReferences.Add(missing);
                // Orphan's base type Engine.Base lives in the added assembly "Missing", version
                // 1.0.
                m.Types.Add(new TypeDefinition("Game", "Orphan", TypeAttributes.Public, new TypeReference("Engine", "Base", m, missing)));
            });
            // Even with --skip-unresolved, the unresolvable base type must end the run with exit
            // code 1.
            var (code, output) = Run("-a=" + library, "-p=link:Sample", Runtime, OutArg, "--skip-unresolved");
            Assert.Equal(1, code);
            Assert.Contains("Failed to resolve base type Engine.Base for type Game.Orphan in assembly Sample.dll", output);
        }
    }
}
