/*
 * Top-level diagram record holding connectors by key, plus elements and wires; FromCompatible
 * hands raw nullable input to VersionMigrator for checking.
 */
using DortaTor.DiagramSerializeable.Compatible;

namespace DortaTor.DiagramSerializeable;

public record DiagramData(
    Version Version,
    Dictionary<uint, ConnectorData> Connectors,
    IEnumerable<ElementData> Elements,
    IEnumerable<WireData> Wires
)
{
    public static Version CurrentVersion { get; } = new(1, 0, 0);

    public static DiagramData FromCompatible(DiagramCompatible diagramCompatible)
    {
        return VersionMigrator.Migrate(diagramCompatible);
    }
}
