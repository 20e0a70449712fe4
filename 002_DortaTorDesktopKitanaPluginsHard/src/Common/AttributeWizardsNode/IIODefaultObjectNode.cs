using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.UI.Extensions;
using DortaTor.Desktop.Toolbox.Extensions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;

/// <summary>
/// Holds the tabs for one device: attributes, an optional diagram, register access, and system or
/// device tree tabs depending on the device kind.
/// </summary>
public class IIODefaultObjectNode : ObjectNode
{
    private const string DirectRegisterAccessAttributeName = "direct_reg_access";
    
    public IIODeviceNode IIONode { get; private set; }
    
    public override string Title { get; set; } = "Attributes";
    
    // Removes the child nodes and loads them again for the current device attributes.
    public async Task ReloadAsync()
    {
        // Copied to an array because removing children while enumerating the live collection would
        // change it during iteration.
        var children = this.Children.ToArray();
        if (children.Length > 0)
        {
            await this.RemoveChildrenAsync(children);
        }

        // Both steps are repeated because the kind-specific tabs are only added in the second.
        await this.DoLoadAsync();
        await this.InitializeNodeOnViewModelsBuilt();
    }

    protected override async Task DoLoadAsync()
    {
        IIONode = this.GetParentOfType<IIODeviceNode>() 
            ?? throw new InvalidOperationException($"{nameof(IIODefaultObjectNode)} requires an {nameof(IIODeviceNode)} parent");

        await this.AddTabbedChildAsync(new IIOAttributesBentoBoxNode());

        // If the user provided a diagram to display, add it.
        if (this.OptionalArguments?.Length >= 1)
        {
            // Only a non-empty string in the first optional argument adds a diagram; anything else
            // is ignored.
            if (this.OptionalArguments[0] is string xmlFileName && !string.IsNullOrEmpty(xmlFileName))
            {
                var diagramNode = new DortaTor.EvalStudioDiagramViewer.Plugin.DiagramNode()
                {
                    Title = "Diagram",
                    OptionalArguments = [xmlFileName]
                };

                await this.AddTabbedChildAsync(diagramNode);
            }
        }

        // Add direct register access if available.
        if(IIONode.DeviceAttributes.Any(a=>a.UniqueId.EqualsOrdinal(DirectRegisterAccessAttributeName)))
        {
            await this.AddTabbedChildAsync(new IIORegisterAccessBentoBoxNode());
        }
    }

    public override async Task InitializeNodeOnViewModelsBuilt()
    {
        // Tiny devices get a System tab when they have system configuration parameters;
        // LRC devices get a device tree properties tab when they have any such properties.
        if (IIONode is IIOTinyDeviceNode tinyNode)
        {
            if (tinyNode.SystemConfigParameterLookup.Any())
            {
                await this.AddTabbedChildAsync(new IIOSystemConfigBentoBoxNode());
            }
        }
        else if (IIONode is IIOLRCDeviceNode lrcNode
            && lrcNode.LRCInfo.DTProperties?.Any() == true)
        {
            await this.AddTabbedChildAsync(new IIODeviceTreePropertiesBentoBoxNode());
        }

        await base.InitializeNodeOnViewModelsBuilt();
    }
}
