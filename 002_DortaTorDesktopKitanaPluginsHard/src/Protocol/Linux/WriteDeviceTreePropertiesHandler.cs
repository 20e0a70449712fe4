/*
 * Writes device tree properties on a Linux board by building one SetDtProperty script call per
 * property and running each over the controller's SSH client in list order. GetCommand turns a
 * property into that command line: node and property names pass shell-argument validation first,
 * booleans set or remove the property, and other types pass a type flag followed by the value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux.EmbeddedPaths;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using Renci.SshNet;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Linux;

public class WriteDeviceTreePropertiesHandler : ProtocolHandler<WriteDeviceTreePropertiesHandler.WriteDtPropertiesParameters, Nothing>
{
    protected override Task<Nothing> InvokeProtocolAsync(WriteDtPropertiesParameters parameters, CancellationToken cancellation)
    {
        LinuxIIOController? controller = Controller as LinuxIIOController;
        if (controller is null)
        {
            throw new InvalidCastException("Controller is not a LinuxIIOController");
        }

        SshClient? sshClient = controller.SSHClient;
        if (sshClient is null)
        {
            throw new NullReferenceException("SSHClient is not initialized for the controller");
        }

        // Each command's output is discarded; an exception from GetCommand or WriteRead stops the
        // loop and leaves earlier properties already written.
        parameters.Properties.ForEach(p =>
        {
            string command = GetCommand(p);
            LinuxHelpers.WriteRead(sshClient, command, false);
        });

        return Task.FromResult(Nothing.Default);
    }

    internal static string GetCommand(DeviceTreeProperty property)
    {
        LinuxPathValidator.ValidateShellArgument(property.NodeName, nameof(property.NodeName));
        LinuxPathValidator.ValidateShellArgument(property.Name, nameof(property.Name));

        // Booleans carry no value: exactly "false" (ordinal) removes the property with -r, and any
        // other value sets it without a value.
        if (property.PropertyType == DeviceTreeProperty.DtDataType.Boolean)
        {
            if (property.SoftwareValue.EqualsOrdinal("false"))
            {
                return $"{ScriptPaths.SetDtProperty} -r {property.NodeName} {property.Name}";
            }

            return $"{ScriptPaths.SetDtProperty} {property.NodeName} {property.Name}";
        }

        string dtValue = property.SoftwareValue;
        // Validated only here because the boolean branches never put the value on the command
        // line.
        LinuxPathValidator.ValidateShellArgument(dtValue, "value");

        // Any type other than hex, string or decimal throws here, after the value was validated.
        string typeFlag = property.PropertyType switch
        {
            DeviceTreeProperty.DtDataType.Hex => "x",
            DeviceTreeProperty.DtDataType.String => "s",
            DeviceTreeProperty.DtDataType.Decimal => "i",
            _ => throw new ArgumentException($"Unsupported property type: {property.PropertyType}")
        };

        // The read handler shows hex properties in decimal, so they go back to the board in hex.
        if (property.PropertyType == DeviceTreeProperty.DtDataType.Hex)
        {
            // For example "255" becomes "ff" and "-1" becomes "ffffffff"; a non-numeric or
            // out-of-range value throws FormatException or OverflowException.
            dtValue = int.Parse(dtValue).ToString("x");
        }

        // For example, a decimal property "clock-frequency" on node "spi0" with value 100 gives
        // the script path followed by "-t i spi0 clock-frequency 100".
        return $"{ScriptPaths.SetDtProperty} -t {typeFlag} {property.NodeName} {property.Name} {dtValue}";
    }

    public record WriteDtPropertiesParameters(List<DeviceTreeProperty> Properties) : ITransactionParameters;
}
