/*
 * Raw virtual parameter, a name and a type, which the migrator checks for null.
 */
namespace DortaTor.EvalStudioDiagramViewer.Data.Compatible
{
    public record VirtualParameterCompatible(string Name, string Type);
}
