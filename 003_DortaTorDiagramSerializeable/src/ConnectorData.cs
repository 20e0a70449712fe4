/*
 * Immutable record describing one connector by ID, position and orientation.
 */
namespace DortaTor.DiagramSerializeable;

public record ConnectorData(
    uint ID,
    double X,
    double Y,
    bool IsVertical
);
