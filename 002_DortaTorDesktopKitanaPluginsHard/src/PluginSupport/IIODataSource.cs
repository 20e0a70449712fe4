/*
 * Wraps an IIO channel as an analysis Channel, copying its display name, index and bit resolution,
 * and owns the wrapped channel so that disposing this source disposes it too. Attribute parameters
 * are not held directly: Attributes looks up each key of AttributeKeys in the shared parameter
 * collection on every enumeration, dropping keys that are missing or whose parameter is not an
 * AttributeParameter.
 */
using System.Collections.Generic;
using System.Linq;
using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

public class IIODataSource : Channel
{
    private readonly IParameterCollection parameters;
    internal IIOChannel InnerChannel { get; }

    public IList<string> AttributeKeys { get; internal set; }

    /// <summary>
    /// The data source takes the channel's name, index and bit count; its attribute parameters are
    /// looked up in the given collection by AttributeKeys.
    /// </summary>
    public IIODataSource(IIOChannel channel, IParameterCollection parameters)
    {
        InnerChannel = channel;
        this.parameters = parameters;
        Name = GetChannelName(channel);
        Index = channel.Index;
        Resolution = (int)channel.Format.Bits;
        // Starts empty; the internal setter lets keys be assigned after construction.
        AttributeKeys = [];
    }

    public IEnumerable<AttributeParameter> Attributes => AttributeKeys
        .Select(key => parameters.TryGetParameter(key, out IParameter? parameter) ? parameter as AttributeParameter : null)
        .Where(p => p is not null);

    public static string GetChannelName(IIOChannel channel)
    {
        // A null or empty name falls back to the channel ID.
        if(string.IsNullOrEmpty(channel.Name))
        {
            return channel.ID;
        }

        return channel.Name;
    }

    protected override void DoDispose()
    {
        InnerChannel.Dispose();
        base.DoDispose();
    }
}
