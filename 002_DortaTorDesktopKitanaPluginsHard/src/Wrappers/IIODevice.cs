using DortaTor.Desktop.Toolbox.Extensions;
using iio;
using Stream = iio.Stream;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;

/// <summary>
/// Wrapper for iiosharp Device class.
/// </summary>
public class IIODevice
    : IIOObject
{
    private Device device;
    private IIOObject parent;
    private ChannelsMask channelsMask;
    private Stream stream;
    private Block currentBlock;

    /// <summary>
    /// Attribute, channel and debug attribute wrappers are built once here; the collections are
    /// read-only.
    /// </summary>
    internal IIODevice(Device device, IIOObject parent)
    {
        this.device = device;
        this.parent = parent;
        this.Attributes = device.attrs.Values.Select(a => new IIOAttribute(a, this)).ToList().AsReadOnly();
        this.Channels = device.channels.Select(c => new IIOChannel(c, this)).ToList().AsReadOnly();
        this.DebugAttributes = device.debug_attrs.Values.Select(a => new IIOAttribute(a, this)).ToList().AsReadOnly();
    }

    /// <summary>
    /// The device's ID
    /// </summary>
    public string ID => this.Device.id;

    /// <summary>
    /// The device's name
    /// </summary>
    public string Name => this.Device.name;

    /// <summary>
    /// The device's label
    /// </summary>
    public string Label => device.label;

    /// <summary>
    /// List of Device.Channel objects
    /// </summary>
    public ReadOnlyCollection<IIOChannel> Channels { get; }

    /// <summary>
    /// List of Device.Attribute objects
    /// </summary>
    public ReadOnlyCollection<IIOAttribute> Attributes { get; }

    /// <summary>
    /// List of DebugAttribute objects
    /// </summary>
    public ReadOnlyCollection<IIOAttribute> DebugAttributes { get; }

    /// <summary>
    /// A device also counts as disposed once its parent context is disposed, so its wrappers stop
    /// working with the context.
    /// </summary>
    public override bool IsDisposed => base.IsDisposed || this.parent.IsDisposed;

    internal Block CurrentBlock => this.currentBlock;

    private Device Device => device;

    /// <summary>
    /// Writes a register on the ADC/DAC
    /// </summary>
    /// <param name="registerAddr">The register's address</param>
    /// <param name="value">The value to write to the register</param>
    public void WriteRegister(uint registerAddr, uint value)
    {
        this.Device.reg_write(registerAddr, value);
    }

    /// <summary>
    /// Reads a register
    /// </summary>
    /// <param name="registerAddr">The address of the register to read</param>
    /// <returns>Value read from the register</returns>
    public uint ReadRegister(uint registerAddr)
    {
        return this.Device.reg_read(registerAddr);
    }

    /// <summary>
    /// Frees any resources of the device wrapper
    /// </summary>
    public override void Dispose()
    {
        // Returns early when the parent is disposed as well, so channels are not disposed again in
        // that case.
        if (this.IsDisposed)
        {
            return;
        }

        this.Channels?.ForEach(c => c.Dispose());
        base.Dispose();
    }

    /// <summary>
    /// While a stream exists the existing mask is reused, since the stream was built with it;
    /// otherwise a fresh mask sized to the device's channel count replaces the old one.
    /// </summary>
    internal ChannelsMask CreateChannelsMask()
    {
        if (this.channelsMask is not null && this.stream is not null)
        {
            return this.channelsMask;
        }

        this.channelsMask?.Dispose();
        this.channelsMask = new ChannelsMask((uint)device.channels.Count);
        return this.channelsMask;
    }

    /// <summary>
    /// Preconditions: CreateChannelsMask was called and the device has at least one buffer. The
    /// stream is created on the first call only, so later changes to sampleCountPerChannel have no
    /// effect until DisposeBuffer.
    /// </summary>
    internal void BuildBufferAndDequeue(int sampleCountPerChannel)
    {
        if (this.channelsMask is null)
        {
            throw new InvalidOperationException($"ChannelsMask was not created. Call {nameof(CreateChannelsMask)}() first.");
        }

        if (device.buffers.Count == 0)
        {
            throw new InvalidOperationException($"Device {this.Name} has no buffers available!");
        }

        if (this.stream is null)
        {
            var ioBuffer = device.buffers[0];
            // The stream uses the first device buffer, 4 blocks, and sampleCountPerChannel samples
            // per block.
            this.stream = new Stream(ioBuffer, this.channelsMask, 4, (uint)sampleCountPerChannel);
        }
        // Dequeue the currently enqueued block making it available for reading through the API
        this.currentBlock = this.stream.next();
    }

    /// <summary>
    /// Releases the block reference before the stream and the stream before the mask, since the
    /// block comes from the stream and the stream was built on the mask.
    /// </summary>
    internal void DisposeBuffer()
    {
        this.currentBlock = null;
        this.stream?.Dispose();
        this.stream = null;
        this.channelsMask?.Dispose();
        this.channelsMask = null;
    }
}
