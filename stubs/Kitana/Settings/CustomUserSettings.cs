// Stand-in for the Kitana host's custom user settings: plugins register settings tabs; the host keeps them in a JSON file.
using System.Text.Json;
using System.Text.Json.Nodes;
using Splat;

namespace DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;

/// <summary>
/// A settings tab. The host saves it by calling WriteTo (the tab copies its items into SettingsSource) and storing
/// SettingsSource; it reads it back by filling SettingsSource from the store and calling ReadFrom (the tab copies
/// SettingsSource into its items).
/// </summary>
public class CustomSettingsTabViewModel : IDisposable
{
    public string Header { get; init; } = string.Empty;
    public string? Details { get; init; }
    /// <summary>The editable items (view models) shown on the tab.</summary>
    public IReadOnlyList<object> Items { get; init; } = [];
    public Action<object?>? WriteTo { get; init; }
    public Action<object?>? ReadFrom { get; init; }
    public object? SettingsSource { get; init; }

    public void Dispose()
    {
    }
}

public interface ICustomUserSettingsService
{
    void RegisterSettingsTab(CustomSettingsTabViewModel tab);
    void UnRegisterSettingsTab(CustomSettingsTabViewModel tab);
    IEnumerable<CustomSettingsTabViewModel> GetCustomSettingsTabs();
}

/// <summary>
/// Keeps each tab's SettingsSource as a JSON object under the tab's Header in the file at <see cref="FilePath"/>.
/// A tab registered while the file holds its settings is read from the file at once.
/// </summary>
public class CustomUserSettingsService : ICustomUserSettingsService, IEnableLogger
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly List<CustomSettingsTabViewModel> tabs = new();

    public CustomUserSettingsService(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public void RegisterSettingsTab(CustomSettingsTabViewModel tab)
    {
        tabs.Add(tab);
        if (ReadFile()?[tab.Header] != null) Load(tab);
    }

    public void UnRegisterSettingsTab(CustomSettingsTabViewModel tab) => tabs.Remove(tab);

    public IEnumerable<CustomSettingsTabViewModel> GetCustomSettingsTabs() => tabs.ToList();

    /// <summary>Saves a tab: WriteTo, then its SettingsSource into the file (other tabs' entries stay).</summary>
    public void Save(CustomSettingsTabViewModel tab)
    {
        tab.WriteTo?.Invoke(tab.SettingsSource);
        var root = ReadFile() ?? new JsonObject();
        root[tab.Header] = tab.SettingsSource is null ? null : JsonSerializer.SerializeToNode(tab.SettingsSource, tab.SettingsSource.GetType(), Options);
        var folder = Path.GetDirectoryName(Path.GetFullPath(FilePath));
        if (folder != null) Directory.CreateDirectory(folder);
        File.WriteAllText(FilePath, root.ToJsonString(Options));
    }

    /// <summary>Reads a tab back: its file entry into SettingsSource, then ReadFrom. False when the file holds none.</summary>
    public bool Load(CustomSettingsTabViewModel tab)
    {
        var node = ReadFile()?[tab.Header];
        if (node is null || tab.SettingsSource is null) return false;
        var stored = node.Deserialize(tab.SettingsSource.GetType(), Options)!;
        CopyInto(stored, tab.SettingsSource);
        tab.ReadFrom?.Invoke(tab.SettingsSource);
        return true;
    }

    private JsonObject? ReadFile()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
        }
        catch (JsonException e)
        {
            this.Log().Warn(e, $"Settings file {FilePath} is not valid JSON.");
            return null;
        }
    }

    /// <summary>Copies the public settable properties.</summary>
    private static void CopyInto(object from, object to)
    {
        foreach (var property in to.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            property.SetValue(to, property.GetValue(from));
        }
    }
}
