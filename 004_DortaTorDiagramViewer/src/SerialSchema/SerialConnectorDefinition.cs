namespace DortaTor.DiagramViewer.SerialSchema;

/// <summary>
/// Defines a connector point within an element.
/// </summary>
public record SerialConnectorDefinition(
    double X,
    double Y,
    bool IsVertical);
