namespace DortaTor.DiagramSerializeable.Compatible;
/// <summary>
/// Represents an element (circuit component) in compatible format (minimal representation)
/// </summary>
public record ElementCompatible(
    uint? ID,
    string Key,
    string? ControlFactoryKey,
    double? X,
    double? Y,
    double? Width,
    double? Height,
    int? ZIndex,
    IEnumerable<uint> Connectors,
    bool? IsResizable = default,
    IEnumerable<string>? NonEditableAttributes = null);
