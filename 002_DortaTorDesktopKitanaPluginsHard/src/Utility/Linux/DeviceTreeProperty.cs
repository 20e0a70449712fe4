/*
 * Wraps one device-tree property as a syncable string parameter. The constructor keys it as
 * "nodeName.name" and starts it at the first option key. When options are given, each option pair
 * becomes a selectable item. CurrentValueDisplayName maps the current software value through
 * Options to its friendly text.
 */
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.Items;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux
{
    public class DeviceTreeProperty : SyncableParameter<string>
    {
        public string NodeName { get; set; }
        public string Name { get; set; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public DtDataType? PropertyType { get; set; }
        /// <summary>
        /// Shows the raw SoftwareValue only when Options is null. With a non-null Options, a value
        /// that is not one of its keys makes the indexer throw KeyNotFoundException.
        /// </summary>
        public string CurrentValueDisplayName => Options?[SoftwareValue] ?? SoftwareValue;
        public Dictionary<string, string> Options { get; set; }

        /// <summary>
        /// Keyed "nodeName.name"; starts at the first option, whose values are offered as items.
        /// </summary>
        public DeviceTreeProperty(string? nodeName, string? name, string? displayName, Dictionary<string, string>? options, DtDataType? propertyType)
            : base($"{nodeName}.{name}", displayName ?? name, getDefaultValue(options))
        {
            NodeName = nodeName;
            Name = name;
            Options = options;
            PropertyType = propertyType;
            if (options != null)
            {
                ItemsSource = getDropDownItems(options);
            }
        }

        public enum DtDataType
        {
            Hex,
            Decimal,
            String,
            Boolean,
        }

        /// <summary>
        /// Returns string.Empty for null or empty options. Otherwise it returns the first key in
        /// the dictionary's enumeration order, e.g. {"0x1":"Low","0x2":"High"} gives "0x1".
        /// </summary>
        private static System.Func<Dictionary<string, string>, string> getDefaultValue = (Dictionary<string, string> friendlyNames) =>
       {
           if (friendlyNames == null || !friendlyNames.Any())
           {
               return string.Empty;
           }

           return friendlyNames.FirstOrDefault().Key;
       };

        /// <summary>
        /// Each key becomes the item value and each value its display text, with true passed as the
        /// third argument for every item. The constructor calls this only for non-null options.
        /// </summary>
        private static System.Func<Dictionary<string, string>, IEnumerable<ParameterItem<string>>> getDropDownItems = (Dictionary<string, string> options) =>
       {
           List<ParameterItem<string>> optionsParameterItems = new List<ParameterItem<string>>();

           optionsParameterItems.AddRange(
               options.Select(x => new ParameterItem<string>(x.Key, x.Value, true))
           );

           return optionsParameterItems.AsReadOnly();
       };
    }
}
