// Stand-in for the Kitana host's extension base and extension metadata: what a plugin contributes, named by contract.
using Splat;

namespace DortaTor.Desktop.Kitana.Extension;

public abstract class ExtensionBase : IEnableLogger
{
    public virtual string Title { get; set; } = string.Empty;
}

/// <summary>Names an extension (by contract) that a system is built from.</summary>
public class ExtensionMetadata
{
    public string Contract { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public string? Name { get; init; }
}

public static class ExtensionExtensions
{
    /// <summary>An extension type's contract: its full name.</summary>
    public static string GetContract(this Type type) => type.FullName ?? type.Name;
}
