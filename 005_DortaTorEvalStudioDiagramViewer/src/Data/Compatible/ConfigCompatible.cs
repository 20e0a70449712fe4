/*
 * Raw config: version, virtual parameter list, and elements keyed by uint id.
 */
using System.Collections.Generic;

namespace DortaTor.EvalStudioDiagramViewer.Data.Compatible
{
    public record ConfigCompatible(System.Version Version, List<VirtualParameterCompatible> Parameters, Dictionary<uint, ConfigElementCompatible> Elements);
}
