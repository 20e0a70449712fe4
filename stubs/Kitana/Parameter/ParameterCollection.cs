// Stand-in for the Kitana host's parameter collections: named groups of parameters keyed by UniqueId.
using System.Collections;

namespace DortaTor.Desktop.Kitana.Parameter;

public interface IParameterCollection : IEnumerable<IParameter>
{
    string Name { get; }
    void Add(IParameter parameter);
    void AddRange(IEnumerable<IParameter> parameters);
    void Clear();
    bool TryGetParameter(string uniqueId, out IParameter? parameter);
}

public class ParameterCollection : IParameterCollection
{
    private readonly List<IParameter> items = new();

    public ParameterCollection(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public void Add(IParameter parameter) => items.Add(parameter);

    public void AddRange(IEnumerable<IParameter> parameters) => items.AddRange(parameters);

    public void Clear() => items.Clear();

    public bool TryGetParameter(string uniqueId, out IParameter? parameter)
    {
        parameter = items.FirstOrDefault(p => p.UniqueId == uniqueId);
        return parameter != null;
    }

    public IEnumerator<IParameter> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A parameter collection of the host's observable kind (nothing here observes it).</summary>
public class ObservableParameterCollection : ParameterCollection
{
    public ObservableParameterCollection(string name) : base(name)
    {
    }
}
