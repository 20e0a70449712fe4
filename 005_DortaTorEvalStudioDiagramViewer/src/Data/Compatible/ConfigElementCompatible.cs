/*
 * One raw config element: its instance name and attributes keyed by string.
 */
using System.Collections.Generic;

namespace DortaTor.EvalStudioDiagramViewer.Data.Compatible
{
    public record ConfigElementCompatible(string InstanceName, Dictionary<string, ConfigUnifiedAttributeCompatible> Attributes);
}
