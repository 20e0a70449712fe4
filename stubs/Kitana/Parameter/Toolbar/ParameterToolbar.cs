// Stand-in for the Kitana host's parameter toolbars: a named row of buttons placed beside a node's parameters.
using System.Collections;

namespace DortaTor.Desktop.Kitana.Parameter.Toolbar;

public enum ToolbarPosition
{
    Top,
    Bottom,
    Left,
}

public class ParameterToolbar : IEnumerable<IParameter>
{
    private readonly List<IParameter> items = new();

    public ParameterToolbar(string name, ToolbarPosition position)
    {
        Name = name;
    }

    public string Name { get; }

    public void Add(IParameter parameter) => items.Add(parameter);

    public IEnumerator<IParameter> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
