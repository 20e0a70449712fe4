/*
 * Wraps the collection of serialized element definitions in a single record.
 */
namespace DortaTor.DiagramViewer.SerialSchema;

public record SerialElementDefinitions(IEnumerable<SerialElementDefinition> ElementDefs);
