using DortaTor.EvalStudioDiagramViewer.Data.Compatible;

namespace DortaTor.EvalStudioDiagramViewer.Data;

/// <summary>
/// Elements are keyed by element Id, and Parameters keeps its list order.
/// </summary>
public record ConfigData(Version Version, List<VirtualParameterData> Parameters, Dictionary<uint, ConfigElementData> Elements)
{
    /// <summary>
    /// The currently supported config file version.
    /// </summary>
    public static readonly Version CurrentVersion = new(1, 0, 0);

    /// <summary>
    /// Dispatcher helper that migrates all legacy config compatibles to the current version.
    /// </summary>
    public static ConfigData FromCompatible(ConfigCompatible configCompatible)
        => VersionMigrator.MigrateConfig(configCompatible);
}

public record ConfigElementData(string InstanceName, Dictionary<string, ConfigUnifiedAttributeData> Attributes);

/// <summary>
/// Binding fields are optional and default to null for attributes that have no binding.
/// </summary>
public record ConfigUnifiedAttributeData(
    string Name,
    string DisplayName,
    string Value,
    string DataType,
    DiagramViewer.Attribute.AttributeState State,
    string? Description = null,
    string? BindingSource = null,
    string? BindingKey = null);
