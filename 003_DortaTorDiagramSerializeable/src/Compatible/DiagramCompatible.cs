namespace DortaTor.DiagramSerializeable.Compatible;
/// <summary>
/// Represents a serializable view of a diagram in compatible format (without strongly typed IDs)
/// </summary>
public record DiagramCompatible(
    Version Version,
    Dictionary<uint, ConnectorCompatible> Connectors,
    IEnumerable<ElementCompatible> Elements,
    IEnumerable<WireCompatible> Wires);
