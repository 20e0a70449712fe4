// Stand-in for the Kitana host's memory maps: a board's registers read from its memory-map file and the controller that accesses them.
//
// Memory-map file format (e.g. ADAQ7769.space): plain text, one register per line, "NAME ADDRESS", fields separated
// by spaces or tabs; ADDRESS is decimal or hexadecimal with a 0x prefix (e.g. "CHIP_TYPE 0x03"). Text after '#'
// is a comment; blank lines are skipped. A line without a valid address is an error naming the line.
using System.Globalization;
using System.Numerics;
using DortaTor.Desktop.Hubble.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;

namespace DortaTor.Desktop.Kitana.MemoryMap;

/// <summary>Reads and writes registers of the board of the node it is given.</summary>
public interface IRegisterController
{
    IObjectNode? Parent { get; set; }
    Task<BigInteger[]> ReadRegistersAsync(params IRegister[] registers);
    Task WriteRegistersAsync(IRegister[] registers, BigInteger[] values);
}

public record Register(string Name, string Address) : IRegister;

public static class MemoryMapFile
{
    public static IReadOnlyList<IRegister> Parse(string path)
    {
        var registers = new List<IRegister>();
        var lines = File.ReadAllLines(path);
        for (var i = 0; i < lines.Length; i++)
        {
            var text = lines[i].Split('#')[0];
            var fields = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0) continue;
            if (fields.Length < 2 || !TryParseAddress(fields[1], out var address))
            {
                throw new FormatException($"{path}:{i + 1}: expected \"NAME ADDRESS\", got \"{lines[i].Trim()}\".");
            }
            registers.Add(new Register(fields[0], address.ToString(CultureInfo.InvariantCulture)));
        }
        return registers;
    }

    private static bool TryParseAddress(string text, out uint address) =>
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address)
            : uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out address);
}
