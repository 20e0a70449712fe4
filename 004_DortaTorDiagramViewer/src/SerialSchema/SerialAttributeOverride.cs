/*
 * An immutable record pairing an attribute name with an optional default value and an optional
 * editable flag.
 */
namespace DortaTor.DiagramViewer.SerialSchema;

public record SerialAttributeOverride(string Name, string? DefaultValue, bool? IsEditable);
