/*
 * Runs the linker on the sample executable with dependency-dumping and report options, then reads
 * the XML it writes to check which edges were recorded. Edges turns the root's edge elements into
 * pairs of their "b" and "e" attributes and serves the gzipped default dump, the plain reduced
 * file and the report XML alike. Each run's exit code must be 0 before any output file is read.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class ReportTests : Linker
    {
        /// <summary>
        /// Only direct "edge" children of the root are read, and an absent attribute becomes null
        /// in the pair because casting a null XAttribute to string yields null.
        /// </summary>
        static (string B, string E)[] Edges(Stream stream) =>
            XDocument.Load(stream).Root.Elements("edge").Select(e => ((string)e.Attribute("b"), (string)e.Attribute("e"))).ToArray();

        [Fact]
        public void DependenciesAreTraced()
        {
            Assert.Equal(0, Run("-a=" + SampleExe(), Runtime, OutArg, "--dump-dependencies").Code);
            // The default dump is gzip-compressed, so the file stream is wrapped in a
            // decompressing GZipStream before XML parsing.
            var edges = Edges(new GZipStream(File.OpenRead(Path.Combine(Out, "linker-dependencies.xml.gz")), CompressionMode.Decompress));
            // The expected edges cover method to called method, assembly to its entry point, and
            // type to one of its members.
            Assert.Contains(("System.Int32 Sample.App::Main()", "System.Int32 Sample.Used::Value()"), edges);
            Assert.Contains(("Sample, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "System.Int32 Sample.App::Main()"), edges);
            Assert.Contains(("Game.Player", "System.Void Game.Player::Update()"), edges);
            // No edge may end at a name containing "Unused", so Sample.Unused must never be
            // traced.
            Assert.DoesNotContain(edges, e => e.E.Contains("Unused"));

            var reduced = Path.Combine(Dir, "reduced.xml");
            // With an explicit dependencies file, the output is read as plain XML with no
            // decompression.
            Assert.Equal(0, Run("-a=" + SampleExe(), Runtime, OutArg, "--dump-dependencies", "--reduced-tracing", "--dependencies-file=" + reduced).Code);
            var ends = Edges(File.OpenRead(reduced)).Select(e => e.E).ToList();
            Assert.Contains("Sample.Used", ends);
            // Comparing the count with the distinct count fails if reduced tracing lists any end
            // more than once.
            Assert.Equal(ends.Count, ends.Distinct().Count());
        }

        [Fact]
        public void ReportPageTraceAndAttributeLog()
        {
            Assert.Equal(0, Run("-a=" + SampleExe(), Runtime, OutArg, "--enable-report").Code);
            Assert.Contains("$.get(\"linkreport.xml\"", File.ReadAllText(Path.Combine(Out, "linkreport.html")));
            // The report XML records an edge from Main to the type Sample.Used, not only to its
            // method.
            Assert.Contains(("System.Int32 Sample.App::Main()", "Sample.Used"), Edges(File.OpenRead(Path.Combine(Out, "linkreport.xml"))));
            var log = File.ReadAllLines(Path.Combine(Out, "KeptAttributes.log"));
            // Only the second line is pinned to the assembly name "Sample"; the first line is not
            // checked.
            Assert.Equal("Sample", log[1]);
            Assert.Contains("Sample.MarkerAttribute", log);
            Assert.DoesNotContain("System.Private.CoreLib", log);
        }
    }
}
