/*
 * Runs one shell command over the SSH client of a LinuxIIOController and returns the string that
 * LinuxHelpers.WriteRead gives back as the transaction result. The command runs synchronously, and
 * its result is wrapped in an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Hardware.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Transactions;
using Renci.SshNet;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol.Linux;

public class SendShellCommandHandler : ProtocolHandler<SendShellCommandHandler.ShellCommandProperties, string>
{
    protected override Task<string> InvokeProtocolAsync(ShellCommandProperties parameters, CancellationToken cancellation)
    {
        LinuxIIOController? controller = Controller as LinuxIIOController;
        if (controller is null)
        {
            throw new InvalidCastException("Controller is not a LinuxIIOController");
        }

        SshClient? client = controller.SSHClient;
        // A controller without an SSH client fails the transaction with InvalidOperationException
        // instead of a null dereference.
        if (client is null)
        {
            throw new InvalidOperationException("SSH Client is not initialized");
        }

        return Task.FromResult(LinuxHelpers.WriteRead(client, parameters.Command, false));
    }

    public record ShellCommandProperties(string Command) : ITransactionParameters
    {
        /// <summary>
        /// Re-declares the positional property so that the TransactionParameter attribute can be
        /// applied to Command.
        /// </summary>
        [TransactionParameter]
        public string Command { get; } = Command;
    }
}
