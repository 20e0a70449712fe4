namespace DortaTor.DiagramSerializeable.Compatible;
/// <summary>
/// Represents a connector on an element in compatible format (without strongly typed ID)
/// </summary>
public record ConnectorCompatible(uint? ID, double? X, double? Y, bool? IsVertical);
