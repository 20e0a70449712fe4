namespace DortaTor.DiagramSerializeable;
/// <summary>
/// Represents a wire segment as a straight line from Start to End
/// </summary>
public record WireSegmentData(uint Start, uint End, string Kind);
