// Stand-in for the Kitana host's register description (Hubble interfaces): one register of a memory map.
namespace DortaTor.Desktop.Hubble.Interfaces;

public interface IRegister
{
    string Name { get; }
    /// <summary>The register's address as a decimal number.</summary>
    string Address { get; }
}
