/*
 * Converts a raw ConfigCompatible into ConfigData, rejecting a null version or one newer than
 * ConfigData.CurrentVersion. MigrateConfig is the entry point: it passes the parameters to
 * MigrateVirtualParameters and the elements to MigrateConfigElements, which calls MigrateAttribute
 * for each attribute. Missing lists and attribute maps become empty collections. A null required
 * field throws NotSupportedException, which aborts the whole migration with no partial result. The
 * version is passed through unchanged, and every field is copied as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.EvalStudioDiagramViewer.Data.Compatible;

namespace DortaTor.EvalStudioDiagramViewer.Data
{
    internal class VersionMigrator
    {
        public static ConfigData MigrateConfig(ConfigCompatible configCompatible)
        {
            // Version is typed non-nullable, but this guard still rejects a null at run time.
            var version = configCompatible.Version ?? 
                throw new NotSupportedException("Config version is null. Cannot migrate.");
            
            // A result above zero means strictly newer: 2.1 against a current 2.0 throws, while
            // 2.0 or 1.5 pass.
            if (version.CompareTo(ConfigData.CurrentVersion) > 0)
            {
                throw new NotSupportedException(
                    $"Config version {version} is newer than the current version {ConfigData.CurrentVersion}. Cannot migrate.");
            }

            return new ConfigData(
                version,
                MigrateVirtualParameters(configCompatible.Parameters ?? new List<VirtualParameterCompatible>()),
                MigrateConfigElements(configCompatible.Elements ?? new Dictionary<uint, ConfigElementCompatible>())
            );
        }

        private static Dictionary<uint, ConfigElementData> MigrateConfigElements(
            Dictionary<uint, ConfigElementCompatible> elementsCompatible)
        {
            var result = new Dictionary<uint, ConfigElementData>();

            // Keys are copied unchanged, and the indexer write cannot collide because the source
            // keys are already unique.
            foreach (var (key, elementCompat) in elementsCompatible)
            {
                result[key] = new ConfigElementData(
                    InstanceName: elementCompat.InstanceName 
                        ?? throw new NotSupportedException("Instance name cannot be null"),
                    Attributes: (elementCompat.Attributes ?? new Dictionary<string, ConfigUnifiedAttributeCompatible>())
                        .ToDictionary(
                            attrKvp => attrKvp.Key,
                            attrKvp => MigrateAttribute(attrKvp.Value)
                        )
                );
            }

            return result;
        }

        /// <summary>
        /// The first five fields are required and are checked in the order written, so the first
        /// null one decides the error message. The last three stay nullable.
        /// </summary>
        private static ConfigUnifiedAttributeData MigrateAttribute(ConfigUnifiedAttributeCompatible attribute)
        {
            return new ConfigUnifiedAttributeData(
                Name: attribute.Name 
                    ?? throw new NotSupportedException("Attribute Name cannot be null"),
                DisplayName: attribute.DisplayName 
                    ?? throw new NotSupportedException("Attribute DisplayName cannot be null"),
                Value: attribute.Value 
                    ?? throw new NotSupportedException("Attribute Value cannot be null"),
                DataType: attribute.DataType 
                    ?? throw new NotSupportedException("Attribute DataType cannot be null"),
                State: attribute.State 
                    ?? throw new NotSupportedException("Attribute State cannot be null"),
                Description: attribute.Description,
                BindingSource: attribute.BindingSource,
                BindingKey: attribute.BindingKey
            );
        }

        private static List<VirtualParameterData> MigrateVirtualParameters(
            List<VirtualParameterCompatible> parametersCompatible)
        {
            // Select is lazy, so these null checks run only when ToList builds the list.
            return parametersCompatible.Select(param => new VirtualParameterData(
                Name: param.Name ?? throw new NotSupportedException("Virtual Parameter Name cannot be null"),
                Type: param.Type ?? throw new NotSupportedException("Virtual Parameter Type cannot be null")
            )).ToList();
        }
    }
}
