/*
 * Exposes the base IIO channel provider's capture settings as configurable values for generic IIO
 * devices. The defaults are 4 bytes per sample and 1000 samples per channel. Each override only
 * forwards to the base property, so capture behavior stays the same.
 */
using DortaTor.Desktop.Kitana.Parameter;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;

internal class GenericIIODataProvider : IIOChannelDataProvider
{
  internal GenericIIODataProvider(GenericIIODeviceNode parent)
    : base(parent)
  {
    BytesPerSample = 4;
    SampleCountPerChannel = 1000;
  }

  [Configurable]
  public override bool IsInterleaved { get => base.IsInterleaved; set => base.IsInterleaved = value; }

  [Configurable]
  public override int BytesPerSample { get => base.BytesPerSample; set => base.BytesPerSample = value; }

  [Configurable]
  public override bool CanDisableChannels { get => base.CanDisableChannels; set => base.CanDisableChannels = value; }

  [Configurable]
  public override bool CircularBuffer { get => base.CircularBuffer; set => base.CircularBuffer = value; }

  [Configurable]
  public override int SampleCountPerChannel { get => base.SampleCountPerChannel; set => base.SampleCountPerChannel = value; }
}
