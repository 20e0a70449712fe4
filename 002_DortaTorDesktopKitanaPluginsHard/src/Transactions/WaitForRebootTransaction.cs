using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Transactions;
using Renci.SshNet;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// The board's SSH session, and how long the whole reboot may take.
/// </summary>
internal record WaitForRebootTransactionParameters(SshClient Client, int TimeoutMs) : ITransactionParameters;

/// <summary>
/// Waits for a board that was told to reboot: first its SSH session must drop, then the same client
/// reconnects once the board answers again. Both steps share the timeout.
/// </summary>
internal class WaitForRebootTransaction : Transaction<WaitForRebootTransactionParameters, (bool Success, string Error)>
{
    private const int PollIntervalMs = 1000;

    protected override async Task<(bool Success, string Error)> DoTransactionAsync(
        WaitForRebootTransactionParameters parameters, CancellationToken cancellation)
    {
        var client = parameters.Client;
        var elapsed = Stopwatch.StartNew();

        // A session that still runs a command means the board has not gone down yet.
        while (IsUp(client))
        {
            if (elapsed.ElapsedMilliseconds >= parameters.TimeoutMs)
            {
                return (false, $"The board did not go down for a reboot within {parameters.TimeoutMs} ms.");
            }

            await Task.Delay(PollIntervalMs, cancellation);
        }

        var lastError = string.Empty;
        while (elapsed.ElapsedMilliseconds < parameters.TimeoutMs)
        {
            try
            {
                if (client.IsConnected)
                {
                    client.Disconnect();
                }

                // Connect is blocking, so it runs off the calling thread.
                await Task.Run(client.Connect, cancellation);
                return (true, string.Empty);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                lastError = e.Message;
            }

            await Task.Delay(PollIntervalMs, cancellation);
        }

        return (false, $"The board did not come back within {parameters.TimeoutMs} ms. {lastError}");
    }

    private static bool IsUp(SshClient client)
    {
        try
        {
            return client.IsConnected && client.RunCommand("true").ExitStatus == 0;
        }
        catch
        {
            return false;
        }
    }
}
