/*
 * Reads device tree properties from a Linux target over the controller's SSH connection and stores
 * each result in that property's settings data. Properties are handled one at a time, in list
 * order. For each one, the node and property names are validated and a script command is run
 * through LinuxHelpers.WriteRead. The text reply is then normalized according to the property's
 * declared type before SetDataAsync stores it. The controller must be a LinuxIIOController whose
 * SSH client is already set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Linux
{
    public class ReadDeviceTreePropertiesHandler : ProtocolHandler<ReadDeviceTreePropertiesHandler.ReadDtPropertiesParameters, Nothing>
    {
        public record ReadDtPropertiesParameters(List<DeviceTreeProperty> Properties) : ITransactionParameters;

        protected override async Task<Nothing> InvokeProtocolAsync(ReadDtPropertiesParameters parameters, CancellationToken cancellation)
        {
            if (Controller is not LinuxIIOController controller)
            {
                throw new InvalidCastException("Controller is not a LinuxIIOController");
            }

            var sshClient = controller.SSHClient;

            if (sshClient is null)
            {
                throw new NullReferenceException("SSHClient is not initialized for the controller");
            }

            // Holds the raw reply of the most recent command and is overwritten on every pass of
            // the loop.
            var dtResponseBuffer = "";

            foreach (var p in parameters.Properties)
            {
                // Both names are placed on a shell command line, so they go through the validator
                // before the command string is built.
                LinuxPathValidator.ValidateShellArgument(p.NodeName, nameof(p.NodeName));
                LinuxPathValidator.ValidateShellArgument(p.Name, nameof(p.Name));

                string cmd = $"{EmbeddedPaths.ScriptPaths.GetDtProperty}  {p.NodeName} {p.Name}";

                // run and wait for read command to complete
                dtResponseBuffer = LinuxHelpers.WriteRead(sshClient, cmd, false);

                string dtResponse;
                // Decimal and Hex replies are reparsed and written back in decimal, so a Hex reply
                // "1A" becomes "26". Boolean maps a parsed 1 to "true" and any other integer to
                // "false". int.Parse accepts surrounding whitespace but throws on non-numeric
                // text, and HexNumber does not accept a 0x prefix.
                switch (p.PropertyType)
                {
                    case DeviceTreeProperty.DtDataType.String:
                        dtResponse = dtResponseBuffer;
                        break;
                    case DeviceTreeProperty.DtDataType.Decimal:
                        dtResponse = int.Parse(dtResponseBuffer).ToString();
                        break;
                    case DeviceTreeProperty.DtDataType.Hex:
                        dtResponse = int.Parse(dtResponseBuffer, System.Globalization.NumberStyles.HexNumber).ToString();
                        break;
                    case DeviceTreeProperty.DtDataType.Boolean:
                        dtResponse = int.Parse(dtResponseBuffer) == 1 ? "true" : "false";
                        break;
                    default:
                        throw new NotSupportedException($"Unsupported data type: {p.PropertyType}");
                }

                // Each value is stored before the next property is read.
                await p.SetDataAsync(DataLevel.Settings, dtResponse);
            }
            // With an empty property list no command is sent, but the controller and SSH client
            // checks still run first.
            return Nothing.Default;
        }
    }
}
