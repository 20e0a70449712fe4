/*
 * Converts a loosely typed, nullable DiagramCompatible into a strict DiagramData, rejecting input
 * it cannot accept. Migrate checks the version first, then passes each collection to its own
 * helper, using an empty collection in place of a missing one. Each helper copies fields one to
 * one and throws NotSupportedException when a required field is null, while optional fields pass
 * through as they are. Connectors are converted at once, but elements and wires are lazy
 * sequences, so their errors surface only when a caller enumerates them.
 */
using DortaTor.DiagramSerializeable.Compatible;

namespace DortaTor.DiagramSerializeable;

class VersionMigrator
{
    public static DiagramData Migrate(DiagramCompatible diagramCompatible)
    {
        var version = diagramCompatible.Version;

        // A missing version is rejected rather than assumed, since the range check below needs a
        // value to compare.
        if (version == null)
        {
            throw new NotSupportedException("Diagram version is null");
        }

        // Only versions newer than CurrentVersion fail: 1.1.0 is rejected, while 1.0.0 and older
        // pass, and 1.0 passes too because its unset build part sorts below 0.
        if (version.CompareTo(DiagramData.CurrentVersion) > 0)
        {
            throw new NotSupportedException($"Diagram version {diagramCompatible.Version} is newer than the current supported version {DiagramData.CurrentVersion}");
        }

        // The result keeps the source version as read, not CurrentVersion, and no field values are
        // rewritten for older versions.
        return new DiagramData(
            version,
            MigrateConnectors(diagramCompatible.Connectors ?? []),
            MigrateElements(diagramCompatible.Elements ?? []),
            MigrateWires(diagramCompatible.Wires ?? [])
        );
    }

    private static Dictionary<uint, ConnectorData> MigrateConnectors(
        Dictionary<uint, ConnectorCompatible> connectorsCompatible
    )
    {
        // ToDictionary runs every check right away. The outer key comes from the source dictionary
        // key and the ID from the value, and the two are not compared.
        return connectorsCompatible.ToDictionary(
            kv => kv.Key,
            kv =>
            {
                var ID = kv.Value.ID ?? throw new NotSupportedException("Connector Key cannot be null");
                var X = kv.Value.X ?? throw new NotSupportedException("Connector X cannot be null");
                var Y = kv.Value.Y ?? throw new NotSupportedException("Connector Y cannot be null");
                var IsVertical = kv.Value.IsVertical ?? throw new NotSupportedException("Connector IsVertical cannot be null");

                return new ConnectorData(
                    ID,
                    X,
                    Y,
                    IsVertical
                );
            }
        );
    }

    private static IEnumerable<ElementData> MigrateElements(
        IEnumerable<ElementCompatible> elementsCompatible
    )
    {
        // Select is deferred, so a null required field throws only when the result is enumerated,
        // and the checks run again on every enumeration.
        return elementsCompatible.Select(e =>
        {
            var ID = e.ID ?? throw new NotSupportedException("Element ID cannot be null");
            var Key = e.Key ?? throw new NotSupportedException("Element Key cannot be null");
            var ControlFactoryKey = e.ControlFactoryKey;
            var X = e.X ?? throw new NotSupportedException("Element X cannot be null");
            var Y = e.Y ?? throw new NotSupportedException("Element Y cannot be null");
            var Width = e.Width ?? throw new NotSupportedException("Element Width cannot be null");
            var Height = e.Height ?? throw new NotSupportedException("Element Height cannot be null");
            var ZIndex = e.ZIndex ?? throw new NotSupportedException("Element ZIndex cannot be null");
            // A missing connector list becomes empty; ControlFactoryKey, IsResizable and
            // NonEditableAttributes may stay null.
            var Connectors = e.Connectors ?? [];
            var IsResizable = e.IsResizable;
            var NonEditableAttributes = e.NonEditableAttributes;

            return new ElementData(
                ID,
                Key,
                ControlFactoryKey,
                X,
                Y,
                Width,
                Height,
                ZIndex,
                Connectors,
                IsResizable,
                NonEditableAttributes
            );
        });
    }

    private static List<WireSegmentData> MigrateSegments(
        IEnumerable<WireSegmentCompatible> segmentsCompatible
    )
    {
        // The spread materializes the segments into a List, so all three checks for a wire's
        // segments run when that wire is produced.
        return [.. segmentsCompatible.Select(segment =>
        {
            var Start = segment.Start ?? throw new NotSupportedException("Wire Segment Start cannot be null");
            var End = segment.End ?? throw new NotSupportedException("Wire Segment End cannot be null");
            var Kind = segment.Kind ?? throw new NotSupportedException("Wire Segment Kind cannot be null");

            return new WireSegmentData(
                Start,
                End,
                Kind
            );
        })];
    }

    private static IEnumerable<WireData> MigrateWires(
        IEnumerable<WireCompatible> wiresCompatible
    )
    {
        return wiresCompatible.Select(wireCompatible =>
        {
            // Unlike the top-level collections, a null Segments is an error rather than an empty
            // list.
            var Segments = wireCompatible.Segments ?? throw new NotSupportedException("Wire Segments cannot be null");
            return new WireData(
                MigrateSegments(Segments)
            );
        });
    }
}
