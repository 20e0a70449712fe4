/*
 * Captures samples from the channels of one IIO device and turns the raw buffer into scaled
 * numbers for each channel. The node set on Parent supplies the device name and its attributes.
 * CaptureDataAsync finds the device by that name and builds a decoding plan for each channel:
 * start, stride, shift, mask, sign and endianness. It then runs the buffer read, and on commit
 * decodes each channel with ConvertSamples into that channel's Samples. The device found there is
 * kept so that StopContinuousCaptureAsync can dispose its buffer.
 */
using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Hardware.Transactions;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Kitana.Transactions.Exceptions;
using DortaTor.Desktop.Toolbox.Extensions;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;

public class IIOChannelDataProvider : DataProviderBase
{
  private IObjectNode? parent;
  private IDeviceInfoIIO? deviceInfo;
  private string iioDeviceName = string.Empty;
  private IIODevice iioDevice = default!;
  
  public IIOChannelDataProvider(IObjectNode parent)
  {
    Parent = parent;
  }
  
  public IIOChannelDataProvider()
  {

  }
  
  public override IObjectNode? Parent
  {
    get => parent;
    // Assigning null is ignored and keeps the previous parent. The lookup runs before any field
    // changes, so a node with no IDeviceInfoIIO on itself or its ancestors throws and leaves the
    // old state in place.
    set
    {
      if (value is { } node)
      {
        var iioDeviceNameProvider = node as IDeviceInfoIIO ??
          node.GetParentOfType<IDeviceInfoIIO>()
          ?? throw new InvalidOperationException("Parent must be a IDeviceInfoIIO or contain one.");
        parent = node;
        iioDeviceName = iioDeviceNameProvider.IIODeviceName;
        deviceInfo = iioDeviceNameProvider;
      }
    }
  }
  
  /// <summary>
  /// Must be greater than zero when a capture starts. It also caps how many samples are decoded for
  /// each channel.
  /// </summary>
  [Configurable]
  public virtual int SampleCountPerChannel { get; set; }
  public virtual int BytesPerSample { get; set; }
  public virtual bool CircularBuffer { get; set; }
  public virtual bool CanDisableChannels { get; set; }
  public virtual bool IsInterleaved { get; set; }

  /// <summary>
  /// Stops the base capture first, then disposes the buffer of the device recorded by the latest
  /// CaptureDataAsync. With CircularBuffer set, that buffer is not disposed after each read.
  /// </summary>
  public override async Task StopContinuousCaptureAsync(IEnumerable<Channel> channels)
  {
    await base.StopContinuousCaptureAsync(channels);
    var transaction = new DisposeBufferHandler() { Context = Parent! };
    await transaction.ExecuteAsync(new DisposeBufferHandler.DisposeBufferParameters(iioDevice!));
  }
  
  
  public override async Task CaptureDataAsync(IEnumerable<Channel> channels)
  {
    // Disabled channels are dropped and the result is materialized, so every later count and
    // lookup sees the same set.
    channels = channels.Where(c => c.Enabled).ToArray();

    var reader = new DataCaptureHandler() { Context = Parent! };
    var device = (reader
      .Controller as IIOController)!.Context!.Devices.FirstOrDefault(d => d.Name.EqualsOrdinal(iioDeviceName)) ?? throw new InvalidOperationException("iio device not found.");
    iioDevice = device;
    // A failed read of oversampling_frequency only leaves the flag false. The flag lets a capture
    // go ahead without a sampling_frequency value.
    var attrTransaction = new ReadAttributeHandler() { Context = Parent! };
    var osfAttribAvailable = false;
    try
    {
      await attrTransaction
        .ExecuteAsync(new ReadAttributeHandler.ReadAttributeParameters(device.Attributes.FirstOrDefault(a => a.Name.EqualsOrdinal("oversampling_frequency"))));
      osfAttribAvailable = true;
    }
    catch (TransactionException) 
    {
    }
    
    var samplingFrequency = (deviceInfo!.Attributes?.Values.FirstOrDefault(a => a.UniqueId.EqualsOrdinal("sampling_frequency", true)) as IConfigurable<string?>)?.Value;
    // The capture fails only when the sampling_frequency value is blank and oversampling_frequency
    // could not be read.
    if (string.IsNullOrWhiteSpace(samplingFrequency) && !osfAttribAvailable)
      throw new InvalidOperationException("No 'sampling_frequency' node found.");

    _ = (SampleCountPerChannel > 0)
      ? SampleCountPerChannel
      : throw new InvalidOperationException($"{nameof(SampleCountPerChannel)} must be greater than 0.");
    
    var channelScaleFactor = new double[channels.Count()];

    // Byte distance between consecutive samples of one channel. Non-interleaved data advances one
    // sample at a time. An interleaved frame holds one sample of every channel, so 4 bytes and 3
    // channels give a stride of 12.
    Dictionary<(int BytesPerSample, bool IsInterleaved), int> commonStrides = new()
    {
      { (BytesPerSample : 2, IsInterleaved : false), 2 * 1 },
      { (BytesPerSample : 4, IsInterleaved : false), 4 * 1 },
      { (BytesPerSample : 8, IsInterleaved : false), 8 * 1 },
      { (BytesPerSample : 2, IsInterleaved : true), 2 * channels.Count() },
      { (BytesPerSample : 4, IsInterleaved : true), 4 * channels.Count() },
      { (BytesPerSample : 8, IsInterleaved : true), 8 * channels.Count() },
    };

    var mask = (long)((1ul << BytesPerSample * 8) - 1);

    var shifts = new int[channels.Count()];
    var strides = new int[channels.Count()];
    var offsets = new int[channels.Count()];
    var signMask = new long[channels.Count()];
    var signBit = new long[channels.Count()];
    var isBigEndian = new bool[channels.Count()];
    var isSigned = new bool[channels.Count()];
    // Only channels that exist on the device and are also requested take part. Position i in the
    // arrays below follows this filtered order, which is the device's channel order.
    IEnumerable<IIOChannel> intersection = device.Channels.Where(c => channels.Any(c1 => c.Index == c1.Index)).ToArray();
    var channelIndexes = intersection.Select(x => x.Index).ToArray();
    // This query is lazy and runs again in the commit callback. Its order matches channelIndexes,
    // so position i lines up with the per-channel arrays.
    var enabledChannels = channels.Where(ch => channelIndexes.Contains(ch.Index)).OrderBy(ch => Array.IndexOf(channelIndexes, ch.Index));
    foreach (var (channel, i) in enabledChannels.Select((channel, i) => (channel, i)))
    {
      var iioChannel = device.Channels.Where(c => c.Index == channelIndexes[i]).First();
      var iioChannelDataFormat = iioChannel.Format;
      var scaleAttr = iioChannel.Attributes.FirstOrDefault(i => i.Name.EqualsOrdinal("scale")) ??
        throw new InvalidOperationException("No 'scale' attribute available on iio channel");
      // The scale attribute is read from the device at capture time and must parse as a double, or
      // the capture fails.
      var scale = (double.TryParse(scaleAttr.Read(), out var value))
        ? value
        : throw new InvalidOperationException($"Failed to parse value of attribute '{scaleAttr.Name}'.");
      // The factor is scale divided by 2 to the power of the channel's resolution; for example, a
      // scale of 0.5 and a resolution of 12 give 0.5 / 4096.
      channelScaleFactor[i] = scale / (1 << channel.Resolution);
      isBigEndian[i] = iioChannelDataFormat.IsBigEndian;
      isSigned[i] = iioChannelDataFormat.IsSigned;
      var missingBitsQuirk = iioChannelDataFormat.Length > iioChannelDataFormat.Bits;
      shifts[i] = (int)iioChannelDataFormat.Shift;
      if (missingBitsQuirk)
      {
        offsets[i] = (int)(mask << (int)(iioChannelDataFormat.Bits % (8 * BytesPerSample)));
        signMask[i] = (1L << (int)iioChannelDataFormat.Bits) - 1;
      }
      else
      {
        offsets[i] = 0;
        signMask[i] = (1L << (int)iioChannelDataFormat.Bits) - 1;
      }
      // Position of the sign bit once shifted. For example, 24 bits (le:s24/32>>8) put it at bit 23.
      signBit[i] = 1L << ((int)iioChannelDataFormat.Bits - 1);

      // Along with the stride, the factor is written into the data map of GenericChannel
      // instances; other channel types keep their data map unchanged.
      strides[i] = commonStrides[(BytesPerSample, IsInterleaved)];

      (channel as GenericChannel)?.UpdateDataMap((channel as GenericChannel)!.DataMap with { ConversionFactor = channelScaleFactor[i] });
    }

    using (var transaction = new DataCaptureHandler() { Context = Parent! })
    {
      // The read size is the smaller of SampleCountPerChannel and the largest SampleCount in
      // Channels, times bytes per sample, times the channel count; 1000, 4 and 2 give 8000 bytes.
      // Without a circular buffer, the buffer is disposed right after this read.
      await transaction.ExecuteAsync(
        new DataCaptureHandler.ReadBufferParameters
        (
          Device: device,
          EnabledchannelIndexes: channelIndexes,
          CaptureSizeBytes: Math.Min(SampleCountPerChannel, Channels.Max(c => c.SampleCount)) * BytesPerSample * channelIndexes.Length,
          BytesPerSample: BytesPerSample,
          UseCircularBuffer: CircularBuffer,
          DisposeBufferAfterCapture: !CircularBuffer,
          CanDisableChannels: CanDisableChannels
        ),
      onCommit: captured =>
      {
        // One scratch array is reused for every channel, and only its first count entries are
        // copied out each time. A channel never gets more than the smaller of its SampleCount and
        // SampleCountPerChannel.
        var dest = new double[SampleCountPerChannel];
        foreach (var (enabledChannel, i) in enabledChannels.Select((channel, i) => (channel, i)))
        {
          var count = Math.Min(enabledChannel.SampleCount, SampleCountPerChannel);
          // Interleaved channels start at their slot in the frame, which is i times
          // BytesPerSample; the others start at the offset computed above.
          ConvertSamples(captured, dest, 
            start: IsInterleaved ? i * BytesPerSample : offsets[i],
            stride: strides[i],
            bytesPerSample: BytesPerSample,
            isBigEndian: isBigEndian[i],
            shift: shifts[i],
            mask: signMask[i],
            signBit: signBit[i],
            isSigned: isSigned[i],
            count: count);
          
          // The samples are cleared first, so any part beyond the captured count reads as zero
          // instead of holding old data.
          enabledChannel.Samples.AsSpan().Clear();
          Array.Copy(dest, 0, enabledChannel.Samples, 0, count);
          enabledChannel.HasSamples = true;
        }
      }, ct: default);
    }
  }

  /// <summary>
  /// Decodes count samples from source into dest, reading one word of bytesPerSample bytes at start
  /// and then advancing by stride. Each word is shifted right and masked to its value bits. When
  /// the channel is signed and the sign bit is set, the word is sign-extended by subtracting twice
  /// the sign bit: 24 bits, raw 0xFFFFFF and signBit 0x800000 give 0xFFFFFF − 0x1000000 = −1.
  /// </summary>
  internal static void ConvertSamples(byte[] source, double[] dest, int start, int stride, int bytesPerSample, bool isBigEndian, int shift, long mask, long signBit, bool isSigned, int count)
  {
    var src = source.AsSpan();

    int cursor = start;

    switch (bytesPerSample)
    {
      case 1:
        for (int i = 0; i < count; i++)
        {
          long raw = (src[cursor] >> shift) & mask;
          dest[i] = (isSigned && (raw & signBit) != 0) ? raw - (signBit << 1) : raw;
          cursor += stride;
        }
        break;

      case 2:
        if (!isBigEndian) // little endian
        {
          for (int i = 0; i < count; i++)
          {
            long raw = ((long)BinaryPrimitives.ReadUInt16LittleEndian(src[cursor..]) >> shift) & mask;
            dest[i] = (isSigned && (raw & signBit) != 0) ? raw - (signBit << 1) : raw;
            cursor += stride;
          }
        }
        else // big endian
        {
          for (int i = 0; i < count; i++)
          {
            long raw = ((long)BinaryPrimitives.ReadUInt16BigEndian(src[cursor..]) >> shift) & mask;
            dest[i] = (isSigned && (raw & signBit) != 0) ? raw - (signBit << 1) : raw;
            cursor += stride;
          }
        }
        break;

      case 4:
        if (!isBigEndian)
        {
          for (int i = 0; i < count; i++)
          {
            long raw = ((long)BinaryPrimitives.ReadUInt32LittleEndian(src[cursor..]) >> shift) & mask;
            dest[i] = (isSigned && (raw & signBit) != 0) ? raw - (signBit << 1) : raw;
            cursor += stride;
          }
        }
        else
        {
          for (int i = 0; i < count; i++)
          {
            long raw = ((long)BinaryPrimitives.ReadUInt32BigEndian(src[cursor..]) >> shift) & mask;
            dest[i] = (isSigned && (raw & signBit) != 0) ? raw - (signBit << 1) : raw;
            cursor += stride;
          }
        }
        break;

      default:
        throw new NotSupportedException($"BytesPerSample of {bytesPerSample} is not supported");
    }
  }
}
