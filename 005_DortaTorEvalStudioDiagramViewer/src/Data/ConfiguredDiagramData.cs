/*
 * Pairs a deserialized diagram with the configuration data applied to it.
 */
using DortaTor.DiagramSerializeable;

namespace DortaTor.EvalStudioDiagramViewer.Data;

public record ConfiguredDiagramData(DiagramData Diagram, ConfigData Config);
