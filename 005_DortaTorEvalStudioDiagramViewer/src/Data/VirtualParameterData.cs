/*
 * Validated virtual parameter that VersionMigrator builds from its compatible counterpart.
 */
namespace DortaTor.EvalStudioDiagramViewer.Data
{
    public record VirtualParameterData(string Name, string Type);
}
