namespace DortaTor.DiagramSerializeable.Compatible;
/// <summary>
/// Represents a wire segment as a straight line from Start to End in compatible format (without strongly typed IDs)
/// </summary>
public record WireSegmentCompatible(uint? Start, uint? End, string Kind);
