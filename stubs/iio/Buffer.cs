// Stand-in for libiio's C# bindings and the boards behind them: a device's buffer, the mask of its
// enabled channels, the stream of blocks read from it and a block of samples. The samples are the
// board file's tone of each enabled channel (a sine of its amplitude in codes and frequency in Hz at
// the device's sampling_frequency, plus offset and noise) in the channel's scan format, interleaved.
using System.Globalization;

namespace iio;

public class IOBuffer
{
    internal IOBuffer(Device device) => this.device = device;

    internal Device device { get; }
}

/// <summary>Which of a device's channels (by their place among its channels) a stream reads.</summary>
public class ChannelsMask : IDisposable
{
    public ChannelsMask(uint channels) => enabled = new bool[channels];

    internal bool[] enabled { get; }

    public void Dispose()
    {
    }
}

public class Stream : IDisposable
{
    private readonly Device device;
    private readonly uint samples;
    private readonly List<(Channel Channel, int Offset)> layout = [];
    private readonly int sampleSize;
    private long produced;

    /// <summary>Reads <paramref name="samples"/> samples of every enabled buffered channel per block.</summary>
    public Stream(IOBuffer buffer, ChannelsMask mask, uint blocks, uint samples)
    {
        device = buffer.device;
        device.context.Request();
        var channels = device.channels.Where(c => c.scan_element && mask.enabled[c.position]).OrderBy(c => c.index).ToList();
        if (channels.Count == 0 || samples == 0 || blocks == 0)
        {
            throw new IIOException($"Cannot stream {samples} samples from {channels.Count} channels of {device.name}", IIOException.InvalidArgument);
        }
        this.samples = samples;
        // Each channel's samples start at a multiple of their own storage size; a sample of all
        // channels is padded to a multiple of the largest.
        int offset = 0, largest = 1;
        foreach (var channel in channels)
        {
            var size = (int)channel.format.length / 8;
            offset = (offset + size - 1) / size * size;
            layout.Add((channel, offset));
            offset += size;
            largest = Math.Max(largest, size);
        }
        sampleSize = (offset + largest - 1) / largest * largest;
    }

    /// <summary>The next block; its samples carry on in time from the previous one.</summary>
    public Block next()
    {
        device.context.Request();
        double rate;
        lock (device.context.board)
        {
            if (!device.attrs.TryGetValue("sampling_frequency", out var attr)
                || !double.TryParse(attr.Value, CultureInfo.InvariantCulture, out rate) || rate <= 0)
            {
                throw new IIOException($"Device {device.name} has no usable sampling_frequency", IIOException.InvalidArgument);
            }
        }
        var data = new byte[sampleSize * samples];
        foreach (var (channel, offset) in layout)
        {
            var f = channel.format;
            var size = (int)f.length / 8;
            double Tone(string name, double otherwise) =>
                double.TryParse((string?)channel.tone?.Attribute(name), CultureInfo.InvariantCulture, out var v) ? v : otherwise;
            double max = f.is_signed ? Math.Pow(2, f.bits - 1) - 1 : Math.Pow(2, f.bits) - 1, min = f.is_signed ? -max - 1 : 0;
            double amplitude = Tone("amplitude", 0), frequency = Tone("frequency", 0), noise = Tone("noise", 0),
                phase = Tone("phase", 0) * Math.PI / 180, middle = Tone("offset", f.is_signed ? 0 : Math.Pow(2, f.bits - 1));
            for (long k = 0; k < samples; k++)
            {
                var time = (produced + k) / rate;
                var value = middle + amplitude * Math.Sin(2 * Math.PI * frequency * time + phase) + noise * Gaussian();
                var code = (long)Math.Clamp(Math.Round(value), min, max);
                var stored = ((ulong)code & Mask(f.bits)) << (int)f.shift;
                Put(data.AsSpan((int)(k * sampleSize) + offset, size), stored, f.is_be);
            }
        }
        produced += samples;
        return new Block(data, layout, sampleSize);
    }

    public void Dispose()
    {
    }

    internal static ulong Mask(uint bits) => bits >= 64 ? ulong.MaxValue : (1UL << (int)bits) - 1;

    internal static void Put(Span<byte> bytes, ulong value, bool bigEndian)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[bigEndian ? bytes.Length - 1 - i : i] = (byte)(value >> (8 * i));
        }
    }

    internal static ulong Get(ReadOnlySpan<byte> bytes, bool bigEndian)
    {
        ulong value = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            value |= (ulong)bytes[bigEndian ? bytes.Length - 1 - i : i] << (8 * i);
        }
        return value;
    }

    private static double Gaussian() =>
        Math.Sqrt(-2 * Math.Log(1 - Random.Shared.NextDouble())) * Math.Cos(2 * Math.PI * Random.Shared.NextDouble());
}

/// <summary>Samples of the enabled channels, one sample of each channel after the other.</summary>
public class Block
{
    private readonly byte[] data;
    private readonly List<(Channel Channel, int Offset)> layout;
    private readonly int sampleSize;

    internal Block(byte[] data, List<(Channel Channel, int Offset)> layout, int sampleSize)
    {
        this.data = data;
        this.layout = layout;
        this.sampleSize = sampleSize;
    }

    /// <summary>Copies the block's bytes into <paramref name="destination"/>, as many as fit.</summary>
    public int read(byte[] destination)
    {
        var count = Math.Min(destination.Length, data.Length);
        Array.Copy(data, destination, count);
        return count;
    }

    internal byte[] Read(Channel channel)
    {
        var entry = layout.FirstOrDefault(l => l.Channel == channel);
        if (entry.Channel is null)
        {
            throw new IIOException($"Channel {channel.id} is not in this block", IIOException.InvalidArgument);
        }
        var f = channel.format;
        var size = (int)f.length / 8;
        var result = new byte[data.Length / sampleSize * size];
        for (int k = 0; k < data.Length / sampleSize; k++)
        {
            var source = data.AsSpan(k * sampleSize + entry.Offset, size);
            var value = (Stream.Get(source, f.is_be) >> (int)f.shift) & Stream.Mask(f.bits);
            if (f.is_signed && f.bits < 64 && (value >> (int)(f.bits - 1) & 1) == 1)
            {
                value |= ~Stream.Mask(f.bits);
            }
            Stream.Put(result.AsSpan(k * size, size), value, !BitConverter.IsLittleEndian);
        }
        return result;
    }
}
