/*
 * Pairs a compatible diagram with its compatible config in one record.
 */
using DortaTor.DiagramSerializeable.Compatible;

namespace DortaTor.EvalStudioDiagramViewer.Data.Compatible
{
    public record ConfiguredDiagramCompatible(DiagramCompatible Diagram, ConfigCompatible Config);
}
