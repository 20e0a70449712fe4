// Stand-in for the Kitana host's BentoBoxNode: a node that shows parameter collections in a grid, with toolbars of buttons.
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Toolbar;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;

namespace DortaTor.Desktop.Kitana.Plugin.Common.Configuration;

public class BentoBoxNode : ObjectNode
{
    private readonly List<IParameterCollection> parameterCollections = new();
    private readonly List<ParameterToolbar> toolbars = new();

    public IReadOnlyList<IParameterCollection> ParameterCollections => parameterCollections;
    public IReadOnlyList<ParameterToolbar> Toolbars => toolbars;
    public int RowCount { get; set; } = 1;
    public int ColumnCount { get; set; } = 1;

    public void AddParameterCollections(params IParameterCollection[] collections) => parameterCollections.AddRange(collections);

    /// <summary>Removes the parameter collections (not the toolbars).</summary>
    public void Clear() => parameterCollections.Clear();

    public void AddToolbar(ParameterToolbar toolbar) => toolbars.Add(toolbar);

    public void ClearToolbars() => toolbars.Clear();
}
