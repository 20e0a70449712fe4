/*
 * Holds JSON-loaded Linux resource settings for a board: overlay, kernel and config file paths, a
 * driver unbind command, and device tree nodes, paths and properties. LRCResourcesJsonParser reads
 * one file into the struct. The constructor turns the raw JSON property records into
 * DeviceTreeProperty objects, which it exposes as DTProperties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;

public struct LRCResources
{
    [JsonConstructor]
    public LRCResources(IEnumerable<string>? overlayFilePaths, string? kernelFilePath, string? configFilePath,
        string? driverToUnbindCmd, IEnumerable<string>? dtDriverNodes, IEnumerable<string>? dtDriverPaths,
        IEnumerable<JsonDTProperty>? deviceTreeProperties)
    {
        OverlayFilePaths = overlayFilePaths;
        KernelFilePath = kernelFilePath;
        ConfigFilePath = configFilePath;
        DriverToUnbindCmd = driverToUnbindCmd;
        DtDriverNodes = dtDriverNodes;
        DtDriverPaths = dtDriverPaths;

        this.deviceTreeProperties = deviceTreeProperties;

        // Each JsonDTProperty maps field by field onto a DeviceTreeProperty, and a missing or null
        // list gives an empty DTProperties. Only this constructor fills it, so a default-valued
        // struct has DTProperties set to null.
        DTProperties = this.deviceTreeProperties?
                           .Select(p => new DeviceTreeProperty(p.NodeName, p.Name, p.DisplayName, p.Options,
                               p.PropertyType))
                           .ToList() ??
                       [];
    }

    public struct JsonDTProperty
    {
        public string? NodeName { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public DeviceTreeProperty.DtDataType PropertyType { get; set; }
        public Dictionary<string, string>? Options { get; set; }
    }

    [JsonInclude] private IEnumerable<JsonDTProperty>? deviceTreeProperties;

    public IEnumerable<string>? OverlayFilePaths { get; set; }
    public string? KernelFilePath { get; set; }
    public string? ConfigFilePath { get; set; }
    public string? DriverToUnbindCmd { get; set; }
    public IEnumerable<string>? DtDriverNodes { get; set; }
    public IEnumerable<string>? DtDriverPaths { get; set; }
    public List<DeviceTreeProperty> DTProperties { get; set; }
}

public static class LRCResourcesJsonParser
{
    /// <summary>
    /// Property names match case-insensitively, and enums such as the property type are read from
    /// camelCase strings, with integer values also accepted.
    /// </summary>
    private static readonly JsonSerializerOptions CachedOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    public static async Task<LRCResources> LoadAsync(string jsonPath)
    {
        // pass in the full path to file
        using var stream = System.IO.File.OpenRead(jsonPath);
        return (await JsonSerializer.DeserializeAsync<LRCResources>(stream, CachedOptions));
    }

}
