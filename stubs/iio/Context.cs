// Stand-in for libiio's C# bindings and the boards behind them: a context opened on a URI and its
// devices, channels and attributes, answered by the emulated board (Board.cs) at that URI.
using System.Xml.Linq;

namespace iio;

/// <summary>
/// A connection to the board answering <c>serial:PORT,BAUD</c>, <c>ip:HOST</c>, <c>usb:...</c> or
/// <c>local:</c>; a URI no board answers fails like a missing board.
/// </summary>
public class Context : IDisposable
{
    private bool disposed;

    public Context(string uri)
    {
        this.uri = uri;
        board = Board.Find(uri);
        Request();
        var scheme = uri.Split(':')[0].ToLowerInvariant();
        name = scheme == "ip" ? "network" : scheme;
        description = board.Description;
        attrs = board.Xml.Elements("context-attribute")
            .ToDictionary(a => (string)a.Attribute("name")!, a => (string?)a.Attribute("value") ?? string.Empty);
        devices = [.. board.Xml.Elements("device").Select(d => new Device(this, d))];
    }

    internal Board board { get; }

    internal string uri { get; }

    public string name { get; }

    public string description { get; }

    public string xml => board.ToXml();

    public Dictionary<string, string> attrs { get; }

    public List<Device> devices { get; }

    /// <summary>Milliseconds a call waits for the board; 0 waits as long as it takes.</summary>
    public int timeout { get; set; } = 5000;

    public void ping()
    {
        Request();
        if (!board.Ping)
        {
            throw new IIOException($"The IIO board at {uri} does not support ping", IIOException.NotSupported);
        }
    }

    public void Dispose() => disposed = true;

    internal void Request()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        board.Request(uri, timeout);
    }
}

public class Device
{
    internal Device(Context context, XElement xml)
    {
        this.context = context;
        this.xml = xml;
        id = (string?)xml.Attribute("id") ?? string.Empty;
        name = (string?)xml.Attribute("name") ?? string.Empty;
        label = (string?)xml.Attribute("label") ?? string.Empty;
        attrs = xml.Elements("attribute").Select(a => new Attr(this, a, a.Attribute("filename")?.Value)).ToDictionary(a => a.name);
        debug_attrs = xml.Elements("debug-attribute").Select(a => new Attr(this, a, null)).ToDictionary(a => a.name);
        channels = [.. xml.Elements("channel").Select((c, i) => new Channel(this, c, i))];
        buffers = channels.Any(c => c.scan_element) ? [new IOBuffer(this)] : [];
    }

    internal Context context { get; }

    internal XElement xml { get; }

    public string id { get; }

    public string name { get; }

    public string label { get; }

    public Dictionary<string, Attr> attrs { get; }

    public Dictionary<string, Attr> debug_attrs { get; }

    public List<Channel> channels { get; }

    public List<IOBuffer> buffers { get; }

    public uint reg_read(uint address)
    {
        context.Request();
        lock (context.board)
        {
            return Registers.TryGetValue(address, out var value)
                ? value
                : throw new IIOException($"Device {name} has no register at 0x{address:X}", IIOException.InvalidArgument);
        }
    }

    public void reg_write(uint address, uint value)
    {
        context.Request();
        lock (context.board)
        {
            if (!Registers.ContainsKey(address))
            {
                throw new IIOException($"Device {name} has no register at 0x{address:X}", IIOException.InvalidArgument);
            }
            Registers[address] = value;
        }
    }

    private Dictionary<uint, uint> Registers => context.board.Registers[xml];
}

public class Channel
{
    internal Channel(Device device, XElement xml, int position)
    {
        this.device = device;
        this.position = position;
        id = (string?)xml.Attribute("id") ?? string.Empty;
        name = (string?)xml.Attribute("name") ?? string.Empty;
        output = (string?)xml.Attribute("type") == "output";
        var scan = xml.Element("scan-element");
        scan_element = scan is not null;
        index = scan is null ? -1 : (long)scan.Attribute("index")!;
        tone = xml.Element("tone");
        attrs = xml.Elements("attribute")
            .Select(a => new Attr(device, a, a.Attribute("filename")?.Value ?? $"{(output ? "out" : "in")}_{id}_{a.Attribute("name")!.Value}"))
            .ToDictionary(a => a.name);
        if (scan is not null)
        {
            format = DataFormat.Parse((string)scan.Attribute("format")!, attrs.GetValueOrDefault("scale"));
        }
    }

    internal Device device { get; }

    /// <summary>Place among the device's channels, i.e. its bit in a <see cref="ChannelsMask"/>.</summary>
    internal int position { get; }

    internal XElement? tone { get; }

    public string id { get; }

    public string name { get; }

    /// <summary>The scan index, -1 for a channel that is not buffered.</summary>
    public long index { get; }

    public bool output { get; }

    public bool scan_element { get; }

    public DataFormat format { get; }

    public Dictionary<string, Attr> attrs { get; }

    public void enable(ChannelsMask mask) => mask.enabled[position] = true;

    public void disable(ChannelsMask mask) => mask.enabled[position] = false;

    /// <summary>
    /// This channel's samples from a block, each turned to this machine's byte order, shifted down and
    /// sign-extended over its storage (the callers never ask for raw samples).
    /// </summary>
    public byte[] read(Block block, bool raw) => block.Read(this);

    /// <summary>The scan format, e.g. <c>le:s24/32&gt;&gt;8</c>: 24 bits stored in 32, shifted up by 8; one sample each.</summary>
    public struct DataFormat
    {
        public uint length;
        public uint bits;
        public uint shift;
        public bool is_signed;
        public bool is_fully_defined;
        public bool is_be;
        public bool with_scale;
        public double scale;
        public uint repeat;

        internal static DataFormat Parse(string text, Attr? scale)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^(le|be):([sSuU])(\d+)/(\d+)>>(\d+)$");
            if (!m.Success)
            {
                throw new IIOException($"Unknown scan format {text}", IIOException.InvalidArgument);
            }
            var format = new DataFormat
            {
                is_be = m.Groups[1].Value == "be",
                is_signed = char.ToLowerInvariant(m.Groups[2].Value[0]) == 's',
                bits = uint.Parse(m.Groups[3].Value),
                length = uint.Parse(m.Groups[4].Value),
                repeat = 1,
                shift = uint.Parse(m.Groups[5].Value),
            };
            format.is_fully_defined = format.bits == format.length;
            format.with_scale = double.TryParse(scale?.Value, System.Globalization.CultureInfo.InvariantCulture, out format.scale);
            return format;
        }
    }
}

public class Attr
{
    private const string DirectRegisterAccess = "direct_reg_access";
    private readonly Device device;
    private readonly XElement xml;

    internal Attr(Device device, XElement xml, string? filename)
    {
        this.device = device;
        this.xml = xml;
        name = (string)xml.Attribute("name")!;
        this.filename = filename ?? name;
    }

    public string name { get; }

    public string filename { get; }

    /// <summary>The value as the board holds it now, without asking the board.</summary>
    internal string Value => (string?)xml.Attribute("value") ?? string.Empty;

    /// <summary>direct_reg_access reads the register last selected by a write to it.</summary>
    public string read()
    {
        device.context.Request();
        if (name == DirectRegisterAccess)
        {
            return $"0x{device.reg_read(device.context.board.SelectedRegister[device.xml]):X}";
        }
        lock (device.context.board)
        {
            return Value;
        }
    }

    /// <summary>
    /// The value stays with the board for the process. direct_reg_access takes "ADDRESS" (selects the
    /// register to read) or "ADDRESS VALUE" (writes the register).
    /// </summary>
    public void write(string value)
    {
        device.context.Request();
        if (name == DirectRegisterAccess)
        {
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            try
            {
                var address = Board.ParseUInt(parts[0]);
                if (parts.Length > 1)
                {
                    device.reg_write(address, Board.ParseUInt(parts[1]));
                }
                lock (device.context.board)
                {
                    device.context.board.SelectedRegister[device.xml] = address;
                }
                return;
            }
            catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException)
            {
                throw new IIOException($"Invalid value for {name}: {value}", IIOException.InvalidArgument);
            }
        }
        lock (device.context.board)
        {
            xml.SetAttributeValue("value", value.Trim());
        }
    }
}
