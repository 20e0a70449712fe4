/*
 * Describes one diagram element's position, size, stacking order and the IDs of its connectors.
 */
namespace DortaTor.DiagramSerializeable;

public record ElementData(
    uint ID,
    string Key,
    string? ControlFactoryKey,
    double X,
    double Y,
    double Width,
    double Height,
    int ZIndex,
    IEnumerable<uint> Connectors,
    bool? IsResizable = null,
    IEnumerable<string>? NonEditableAttributes = null
)
{
    /// <summary>
    /// Joins the two parts with a hyphen, e.g. GetKey("a", "b") gives "a-b".
    /// </summary>
    public static string GetKey(string category, string name) => $"{category}-{name}";
}
