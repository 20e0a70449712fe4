/*
 * Holds one wire as its list of segments, built by the migrator.
 */
namespace DortaTor.DiagramSerializeable;

public record WireData(
    List<WireSegmentData> Segments
);
