using System.Text.Json;
using System.Text.Json.Serialization;
using DortaTor.DiagramSerializeable;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.EvalStudioDiagramViewer.Data;
using DortaTor.EvalStudioDiagramViewer.Data.Compatible;

namespace DortaTor.EvalStudioDiagramViewer
{
	/// <summary>
	/// Reads a configured diagram file: a saved ConfiguredDiagramCompatible in JSON, migrated to the
	/// current data (NotSupportedException on a newer version or a missing required value), or an
	/// .svg file, which becomes a diagram of one Svg element showing it.
	/// </summary>
	public static class ConfiguredDiagramFile
	{
		static readonly JsonSerializerOptions Options = new()
		{
			PropertyNameCaseInsensitive = true,
			Converters = { new JsonStringEnumConverter() },
		};

		public static ConfiguredDiagramData Read(string path)
		{
			var text = File.ReadAllText(path);
			if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
				return FromSvg(Path.GetFileNameWithoutExtension(path), text);

			var compatible = JsonSerializer.Deserialize<ConfiguredDiagramCompatible>(text, Options)
				?? throw new NotSupportedException($"{path} holds no configured diagram");
			return new ConfiguredDiagramData(
				DiagramData.FromCompatible(compatible.Diagram ?? throw new NotSupportedException("Diagram cannot be null")),
				ConfigData.FromCompatible(compatible.Config ?? throw new NotSupportedException("Config cannot be null")));
		}

		public static ConfiguredDiagramData FromSvg(string name, string svg) => new(
			new DiagramData(DiagramData.CurrentVersion, [], [new ElementData(1, ElementData.GetKey("Common", "Svg"), null, 0, 0, 640, 480, 0, [])], []),
			new ConfigData(ConfigData.CurrentVersion, [], new()
			{
				[1] = new(name, new() { ["Svg"] = new("Svg", "SVG Content", svg, "String", AttributeState.Static) }),
			}));
	}
}
