/*
 * Holds one serialized element definition whose category and name are required; every other member
 * is nullable.
 */
namespace DortaTor.DiagramViewer.SerialSchema;

/// <summary>
/// The last three parameters default to null, so callers may leave them out.
/// </summary>
public record SerialElementDefinition(
    string Category,
    string Name,
    string? ControlFactoryKey,
    bool? IsResizable,
    double? DefaultWidth,
    double? DefaultHeight,
    string? IconSvg,
    double? DragTargetOffsetX,
    double? DragTargetOffsetY,
    bool? CanAddConnectors,
    bool? NeedsConnectorPadding,
    IEnumerable<SerialConnectorDefinition>? ConnectorDefs,
    IEnumerable<SerialAttributeOverride>? Attributes,
    bool? StartInBack = null,
    double? SnapOffsetX = null,
    double? SnapOffsetY = null);
