// Stand-in for the Kitana host's system info for a board that no loaded plugin knows.
using DortaTor.Desktop.Kitana.EvalSystem;

namespace DortaTor.Desktop.Kitana.Plugin.Common;

public class UnknownEvalSystemInfo : EvalSystemInfo
{
    public UnknownEvalSystemInfo(string title) : base([])
    {
        Title = title;
    }
}
