/*
 * Builds the tabs for one IIO device picked by name: a configuration tab, and an analysis tab that
 * feeds the device's channels through a generic data provider into waveform, FFT and histogram
 * analyzers.
 */
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using System;
using System.Linq;
using System.Threading.Tasks;
using A = DortaTor.Desktop.Kitana.Analysis.Analyzers;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;

[DisableAutoRegistration]
public class GenericIIODeviceNode : IIODeviceNode
{
  public override string IIODeviceName { get; }
  public override string Title { get; set; }

  /// <summary>
  /// A null, empty or whitespace name throws ArgumentNullException. A valid name also becomes the
  /// initial title.
  /// </summary>
  public GenericIIODeviceNode(string deviceName)
  {
    if (string.IsNullOrWhiteSpace(deviceName))
      throw new ArgumentNullException(nameof(deviceName), "Device name cannot be null or empty.");
    
    IIODeviceName = deviceName;
    Title = IIODeviceName;
  }
  
  public override async Task InitializeNodeAsync()
  {
    await this.AddTabbedChildAsync(new IIOAttributesBentoBoxNode { Title = "Configuration" });

    var analysis = new AnalysisNode(new GenericIIODataProvider(this),
      [new A.WaveformAnalyzer(), new A.CommonFFT.CommonFFTAnalyzer(), new A.HistogramAnalyzer()], Channels)
    { 
      Title = "Analysis" 
    };
    await this.AddTabbedChildAsync(analysis);
    await base.InitializeNodeAsync();
    
    // The channel check runs only after base initialization. When the device then has no channels,
    // the analysis tab that was already added is removed again.
    if (!Channels.Any())
    {
      await RemoveChildrenAsync(analysis);
    }
  }
}
