// Stand-in for the Kitana host's parameter collections: named groups of parameters keyed by UniqueId.
using System.Collections;
using System.Collections.ObjectModel;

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
    protected readonly ObservableCollection<IParameter> Items = new();

    public ParameterCollection(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public void Add(IParameter parameter) => Items.Add(parameter);

    public void AddRange(IEnumerable<IParameter> parameters)
    {
        foreach (var parameter in parameters) Items.Add(parameter);
    }

    public void Clear() => Items.Clear();

    public bool TryGetParameter(string uniqueId, out IParameter? parameter)
    {
        parameter = Items.FirstOrDefault(p => p.UniqueId == uniqueId);
        return parameter != null;
    }

    public IEnumerator<IParameter> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A parameter collection whose changes of membership can be observed.</summary>
public class ObservableParameterCollection : ParameterCollection, System.Collections.Specialized.INotifyCollectionChanged
{
    public ObservableParameterCollection(string name) : base(name)
    {
    }

    public event System.Collections.Specialized.NotifyCollectionChangedEventHandler? CollectionChanged
    {
        add => Items.CollectionChanged += value;
        remove => Items.CollectionChanged -= value;
    }
}
