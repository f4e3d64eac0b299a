/*
 * When the linker report option is on, writes two files into the output directory: an HTML page
 * for browsing the dependency graph the tracer recorded, and a text log of the attribute types
 * still defined in each linked assembly. The tracer's dependency file is used directly, or first
 * expanded beside itself when it is gzip-compressed, so the page can load plain XML. The page
 * embeds only the report's file name, so it expects that XML to sit next to the HTML file.
 */
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
	public class ReportGenerationStep : BaseUnityStep
	{
		/// <summary>
		/// Base name for the report files; the constants below append extensions to it, giving
		/// linkreport.xml.gz, linkreport.xml and linkreport.html.
		/// </summary>
		public const string ReportFileNameNoExtension = "linkreport";
		public const string CompressedReportFileName = ReportFileNameNoExtension + ".xml.gz";
		public const string DecompressedReportFileName = ReportFileNameNoExtension + ".xml";
		public const string HtmlReportFileName = ReportFileNameNoExtension + ".html";

		protected override void Process()
		{
			// With reporting disabled, neither the HTML page nor the attribute log is written.
			if (!LinkerOptions.EnableReport)
				return;

			WriteHtmlReport();
			WriteAttributeLog();
		}

		private void WriteAttributeLog()
		{
			using (var writer = new StreamWriter(Context.OutputDirectory.ToNPath().Combine("KeptAttributes.log")))
			{
				foreach (var assembly in Context.GetAssemblies())
				{
					var action = Context.Annotations.GetAction(assembly);

					// Only assemblies whose action is Link get a section; assemblies with any
					// other action are left out of the log entirely.
					if (action != AssemblyAction.Link)
						continue;

					writer.WriteLine("----------------------------");
					writer.WriteLine(assembly.Name.Name);
					writer.WriteLine("----------------------------");

					// Collected into an array so the empty case can be detected and written as its
					// own line instead of leaving a bare header.
					var attributes = assembly.AllDefinedTypes().Where(t => t.IsAttribute()).ToArray();
					if (attributes.Length == 0)
					{
						writer.WriteLine("No attributes remaining");
						continue;
					}

					foreach (var type in attributes)
						writer.WriteLine(type.FullName);
				}
			}
		}

		private void WriteHtmlReport()
		{
			var dependenciesFile = Tracer.DependenciesFileName.ToNPath();
			var reportFile = dependenciesFile;
			// Compression is detected only by a final .gz extension; for example
			// out/linkreport.xml.gz is expanded to out/linkreport.xml, while any other path is
			// used as it is.
			if (Path.GetExtension(dependenciesFile) == ".gz")
			{
				reportFile = dependenciesFile.Parent.Combine(dependenciesFile.FileNameWithoutExtension);
				// A missing compressed file stops the step with an exception naming the expected
				// path.
				if (!File.Exists(dependenciesFile))
					throw new FileNotFoundException($"Expected the compressed report file to exist at {dependenciesFile}");

				// The whole decompressed text is read into memory and written in one call,
				// overwriting any file that already has the decompressed name.
				using (var fileStream = File.OpenRead(dependenciesFile))
				using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
				using (var streamReader = new StreamReader(gzipStream))
				using (var writer = new StreamWriter(reportFile))
					writer.Write(streamReader.ReadToEnd());
			}

			// Only the report's file name, not its directory, goes into the page, so a browser
			// resolves it relative to the HTML file's folder.
			WriteHtmlTo(Path.Combine(Context.OutputDirectory, HtmlReportFileName), reportFile.FileName);
		}

		/// <summary>
		/// The page script requests the report XML and, for each edge element, adds attribute b to
		/// usedBy under attribute e and adds e to requires under b. Size elements map a node name
		/// to its code value, which is shown in parentheses in labels. The search box offers at
		/// most 20 matching node names. Showing a node puts it in the middle, its usedBy entries
		/// above and its requires entries below; upper nodes are drawn darker when they have no
		/// usedBy entries of their own.
		/// </summary>
		private static void WriteHtmlTo(string outputPath, string reportFileName)
		{
			// Only the first 40 nodes reach the graph, and that count includes the centre node and
			// two hidden anchor nodes, so at most 37 neighbours appear. Double-clicking a node
			// recentres on it. The current node is kept in the URL hash, which is polled every 100
			// milliseconds so that back and forward navigation redraws the graph.
			using (var writer = new StreamWriter(outputPath))
				writer.Write(@"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {
        width: 100%;
        height: calc(100% - 20px);
      }
      #searchNode {
        width: 400px;
      }
      html, body{
        height:100%;
        overflow:hidden;
      }
    </style>
    <script>
      usedBy = {};
      requires = {};
      allNodes = new Set();
      sizes = {};
      $.get(""" + reportFileName + @""",function(data){
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({
          source: function(request, response) {
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          },
          select: function(e, ui) {
            ShowDeps(ui.item.value);
          }
        });
      });
      function labelFor(label)
      {
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }
      function ShowDeps(nodeName)
      {
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {background:'#9090ff', border:'#000000'}});
        nodes.push({id: index++, y: -200, hidden: true});
        nodes.push({id: index++, y: 200, hidden: true});
        if (typeof usedBy[nodeName] !== 'undefined')
        {
          for(let u of usedBy[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'from'});
            edges.push({from: 1, to: index, hidden: true});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#ff9090', border:'#000000'}});
            else
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#c05050', border:'#000000'}});
          }
        }
        if (typeof requires[nodeName] !== 'undefined')
        {
          for(let u of requires[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'to'});
            edges.push({from: 2, to: index, hidden: true});
            nodes.push({id: index++, label: labelFor(u), nodeName: u, y: 200, color: {background:'#90ff90', border:'#000000'}});
          }
        }
        var container = document.getElementById('mygraph');
        var data = {
          nodes: nodes.slice(0, 40),
          edges: edges
        };
        var options = {
          nodes: {
              shape: 'box',
              shadow:true
          },
          edges: {
            shadow:true
          }
        };
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        });
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }
      var hash = window.location.hash;
      setInterval(function(){
          if (window.location.hash != hash) {
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }
      }, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>");
		}
	}
}
