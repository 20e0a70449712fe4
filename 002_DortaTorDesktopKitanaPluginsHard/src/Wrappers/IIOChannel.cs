/*
 * Wraps one library channel. Its name, id, index, direction, scan-element flag and data format are
 * copied into read-only properties once, at construction, and its attributes are wrapped. GetName
 * picks a display name. Enable and Disable act on a ChannelsMask, such as the one from
 * IIODevice.CreateChannelsMask, and Read pulls this channel's bytes out of a block the device has
 * already dequeued.
 */
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Exceptions;
using iio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;

/// <summary>
/// Wrapper for iiosharp Channel class.
/// </summary>
public class IIOChannel
    : IIOObject
{
    private Channel channel;
    private IIODevice parent;

    /// <summary>
    /// Creates Device.Channel wrapper based off of an iiosharp Channel object
    /// </summary>
    /// <param name="channel">The iiosharp Channel object</param>
    public IIOChannel(Channel channel, IIODevice parent)
    {
        this.channel = channel;

        // Populated with iio.Channel properties
        Name = channel.name;
        ID = channel.id;
        // The library's unsigned index is cast to int; GetName uses it in its last fallback.
        Index = (int)channel.index;
        IsOutput = channel.output;

        this.parent = parent;
        IsBuffered = channel.scan_element;
        Format = new(channel.format);
        // Each attribute gets this channel as its Parent. ToList takes a snapshot, so later
        // changes to the library's attribute dictionary are not seen here.
        Attributes = channel.attrs.Values.Select(a => new IIOAttribute(a, this)).ToList();
    }

    /// <summary>
    /// An immutable copy of the library format, taken once in the channel constructor.
    /// </summary>
    public readonly struct DataFormat
    {
        internal DataFormat(Channel.DataFormat format)
        {
            Length = format.length;
            Bits = format.bits;
            Shift = format.shift;
            IsSigned = format.is_signed;
            IsFullyDefined = format.is_fully_defined;
            IsBigEndian = format.is_be;
            WithScale = format.with_scale;
            Scale = format.scale;
            Repeat = format.repeat;
        }

        public uint Length { get; }

        public uint Bits { get; }

        public uint Shift { get; }

        public bool IsSigned { get; }

        public bool IsFullyDefined { get; }

        public bool IsBigEndian { get; }

        public bool WithScale { get; }

        public double Scale { get; }

        public uint Repeat { get; }
    }

    public IEnumerable<IIOAttribute> Attributes { get; }

    public string Name { get; }

    public string ID { get; }

    public int Index { get; }

    public bool IsOutput { get; }

    public bool IsBuffered { get; }

    public DataFormat Format { get; }

    public string GetName()
    {
        // The name falls back from Name to ID to the index, and whitespace-only values count as
        // empty. For example, with an empty Name, an empty ID and Index 3, the result is "ch3".
        if (string.IsNullOrWhiteSpace(this.Name))
        {
            if (string.IsNullOrWhiteSpace(this.ID))
            {
                return $"ch{this.Index}";
            }

            return this.ID;
        }

        return this.Name;
    }

    internal void Disable(ChannelsMask mask)
    {
        channel.disable(mask);
    }

    internal void Enable(ChannelsMask mask)
    {
        channel.enable(mask);
    }

    internal byte[] Read(Block block)
    {
        // A null block means nothing has been dequeued yet, as with IIODevice.CurrentBlock before
        // BuildBufferAndDequeue runs.
        if (block is null)
        {
            throw new InvalidOperationException("Block not initialized.");
        }

        return channel.read(block, false);
    }
}
