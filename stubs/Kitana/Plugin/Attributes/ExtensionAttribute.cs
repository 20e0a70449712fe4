// Stand-in for the Kitana host's extension attributes: placed on a node class, each names a child node the host creates.
using DortaTor.Desktop.Kitana.Plugin.Interfaces;

namespace DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;

/// <summary>
/// On a device node class: the host creates a child of <see cref="NodeType"/> titled <see cref="Title"/> whose
/// OptionalArguments are <see cref="Arguments"/>. Attributes for a particular kind of child derive from this,
/// name their node type and put their own values into Arguments (or override <see cref="CreateNode"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class ExtensionAttribute : Attribute
{
    public ExtensionAttribute(Type nodeType, string title)
    {
        NodeType = nodeType;
        Title = title;
    }

    public Type NodeType { get; }
    public string Title { get; }
    public object[]? Arguments { get; set; }
    /// <summary>The tab shown first when the system opens.</summary>
    public bool IsDefaultView { get; set; }

    public virtual ObjectNode CreateNode()
    {
        var node = (ObjectNode)Activator.CreateInstance(NodeType)!;
        node.Title = Title;
        node.OptionalArguments = Arguments;
        return node;
    }
}

/// <summary>Identifies the board a device node class drives: the id is what the board reports (hw_mezzanine).</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class EvalBoardIdAttribute : Attribute
{
    public EvalBoardIdAttribute(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
}

/// <summary>Marks a plugin class: its identity (the host keeps its id, name and version).</summary>
[AttributeUsage(AttributeTargets.Class)]
public class PluginAttribute : Attribute
{
    public PluginAttribute(string id, string name, string description, string? author = null, string? iconPath = null, string? version = null)
    {
        Id = id;
        Name = name;
        Version = version;
    }

    public string Id { get; }
    public string Name { get; }
    public string? Version { get; set; }
}

/// <summary>The host creates one instance of the class and registers it as a service.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SingletonAttribute : Attribute
{
}

/// <summary>The host does not create or look up the class by itself (only the plugin's own code creates it).</summary>
[AttributeUsage(AttributeTargets.Class)]
public class DisableAutoRegistrationAttribute : Attribute
{
}
