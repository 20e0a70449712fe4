namespace DortaTor.DiagramSerializeable.Compatible;
/// <summary>
/// Represents a single wire element in compatible format (without strongly typed IDs)
/// </summary>
public record WireCompatible(List<WireSegmentCompatible> Segments);
