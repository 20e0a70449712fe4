/*
 * Raw attribute record in which every field may be null; the migrator requires Name, DisplayName,
 * Value, DataType and State.
 */
using DortaTor.DiagramViewer.Attribute;

namespace DortaTor.EvalStudioDiagramViewer.Data.Compatible
{
    public record ConfigUnifiedAttributeCompatible(string? Name, string? DisplayName, string? Value, string? DataType, AttributeState? State, string? Description, string? BindingSource, string? BindingKey);
}
