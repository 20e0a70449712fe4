// Stand-in for libiio's C# bindings and the boards behind them: an emulated board, read from one XML
// file in the folder named by the IIO_BOARDS environment variable. The file is the IIO context XML
// form (context-attribute, device, channel with scan-element, attribute, debug-attribute) plus what
// the stand-in needs: <emulation> with the URIs the board answers (and optionally response-ms,
// ping="false", and a <usb> element with its drive folder and the URI it answers after a firmware
// file lands there), <register address value> on devices, <tone amplitude frequency [offset noise
// phase]> on buffered channels. The board's state lives for the process and is shared by every
// context opened on it.
using System.Globalization;
using System.Xml.Linq;

namespace iio;

internal sealed class Board
{
    private static readonly Dictionary<string, Board> Loaded = new();

    private readonly string file;
    private readonly int responseMs;
    private readonly string? drive;
    private readonly string? rebootUri;
    private HashSet<string> driveFiles = [];
    private List<string> uris;

    private Board(string file)
    {
        this.file = file;
        Xml = XElement.Load(file);
        var emulation = Xml.Element("emulation");
        uris = emulation?.Elements("uri").Select(u => u.Value.Trim()).ToList() ?? [];
        responseMs = (int?)emulation?.Attribute("response-ms") ?? 0;
        Ping = (bool?)emulation?.Attribute("ping") ?? true;
        var usb = emulation?.Element("usb");
        if ((string?)usb?.Attribute("drive") is { Length: > 0 } folder)
        {
            // A relative drive folder lies in the system's temporary folder, so copies to it never
            // land in the folder the board files come from.
            drive = Path.Combine(Path.GetTempPath(), folder);
            Directory.CreateDirectory(drive);
            driveFiles = DriveFiles();
            rebootUri = (string?)usb!.Attribute("reboot-uri");
        }
        foreach (var device in Xml.Elements("device"))
        {
            Registers[device] = device.Elements("register")
                .ToDictionary(r => ParseUInt((string)r.Attribute("address")!), r => ParseUInt((string)r.Attribute("value")!));
            SelectedRegister[device] = 0;
        }
    }

    /// <summary>The board file's context element; attribute writes are kept in its value attributes.</summary>
    internal XElement Xml { get; }

    internal bool Ping { get; }

    internal string Description => (string?)Xml.Attribute("description") ?? string.Empty;

    internal Dictionary<XElement, Dictionary<uint, uint>> Registers { get; } = new();

    /// <summary>The address direct_reg_access reads, per device.</summary>
    internal Dictionary<XElement, uint> SelectedRegister { get; } = new();

    /// <summary>
    /// The boards whose files are in IIO_BOARDS now; a file seen before keeps its board (and state).
    /// </summary>
    internal static List<Board> All()
    {
        var folder = Environment.GetEnvironmentVariable("IIO_BOARDS");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return [];
        }
        lock (Loaded)
        {
            return Directory.GetFiles(folder, "*.xml").Select(Path.GetFullPath).Order()
                .Select(f => Loaded.TryGetValue(f, out var board) ? board : Loaded[f] = new Board(f)).ToList();
        }
    }

    internal static Board Find(string uri) =>
        All().FirstOrDefault(b => b.Answers(uri)) ?? throw new IIOException($"No IIO board answers at {uri}", IIOException.NoDevice);

    internal List<string> Uris()
    {
        lock (this)
        {
            // A file that appeared on the drive (a firmware copy) reboots the board: it drops its
            // serial port and comes back on the URI it answers after a firmware load.
            var files = drive is null ? driveFiles : DriveFiles();
            if (files.Except(driveFiles).Any() && !string.IsNullOrEmpty(rebootUri))
            {
                uris = [.. uris.Where(u => !u.StartsWith("serial:", StringComparison.OrdinalIgnoreCase)), rebootUri];
            }
            driveFiles = files;
            return [.. uris];
        }
    }

    internal bool Answers(string uri) => File.Exists(file) && Uris().Contains(uri.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every call on a context goes through here: the board must still answer at the URI, and
    /// answers within the context's timeout (0 waits as long as the board takes).
    /// </summary>
    internal void Request(string uri, int timeoutMs)
    {
        if (!Answers(uri))
        {
            throw new IIOException($"The IIO board at {uri} does not answer", IIOException.NoDevice);
        }
        if (responseMs > 0)
        {
            Thread.Sleep(timeoutMs > 0 ? Math.Min(responseMs, timeoutMs) : responseMs);
            if (timeoutMs > 0 && responseMs > timeoutMs)
            {
                throw new IIOException($"The IIO board at {uri} did not answer within {timeoutMs} ms", IIOException.TimedOut);
            }
        }
    }

    /// <summary>The context XML as the board describes itself now, without the stand-in's parts.</summary>
    internal string ToXml()
    {
        lock (this)
        {
            var copy = new XElement(Xml);
            copy.Elements("emulation").Remove();
            copy.Descendants().Where(e => e.Name == "tone" || e.Name == "register").Remove();
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + copy;
        }
    }

    internal static uint ParseUInt(string text)
    {
        text = text.Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : uint.Parse(text, CultureInfo.InvariantCulture);
    }

    private HashSet<string> DriveFiles() => Directory.Exists(drive)
        ? [.. new DirectoryInfo(drive).EnumerateFiles().Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}")]
        : [];
}
