/*
 * Runs shell commands on a Linux board over SSH or a serial port, and copies files to it over SCP
 * logged in as root with the password from BoardPassword. The hash comparison methods validate
 * paths with LinuxPathValidator and build commands from the embedded SHA-1 script path. They run
 * those commands through the SSH WriteRead, which reports any failure as the literal string
 * "Error" rather than throwing. The serial WriteRead relies on fixed sleeps and returns whatever
 * text has arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using DortaTor.Desktop.Toolbox.Extensions;
using Renci.SshNet;
using ScpClient = Renci.SshNet.ScpClient;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;

/// <summary>
/// Helper functions for Linux commands (such as connecting over SSH)
/// </summary>
internal static class LinuxHelpers
{
    internal static bool CompareFilesOnEvb(SshClient client, string path1, string path2)
    {
        LinuxPathValidator.ValidateFilePath(path1, nameof(path1));
        LinuxPathValidator.ValidateFilePath(path2, nameof(path2));

        // If this command fails, hash becomes "Error", which cannot match a real hash of path2, so
        // the method returns false.
        var cmd = EmbeddedPaths.ScriptPaths.GetSha1Sum + " " + path1;
        var hash = client.WriteRead(cmd, false);

        return CompareFileToHash(client, path2, hash);
    }
    
    internal static bool CompareFileToHash(SshClient client, string filePath, string hash)
    {
        LinuxPathValidator.ValidateFilePath(filePath, nameof(filePath));

        var cmd = EmbeddedPaths.ScriptPaths.GetSha1Sum + "  " + filePath;
        var hashOnEvb = client.WriteRead(cmd, false);
        // WriteRead returns the "Error" sentinel on any failure, so that case is checked first;
        // the real hash comparison then ignores case.
        if (hashOnEvb.EqualsOrdinal("Error"))
        {
            return false;
        }

        return string.Equals(hash, hashOnEvb, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool CompareFilesToHash(SshClient client, string[] filePaths, string[] hashes)
    {
        LinuxPathValidator.ValidateFilePaths(filePaths, nameof(filePaths));

        // For two paths this builds "GetSha1Sum /a && GetSha1Sum /b". The && chain stops at the
        // first failing command, and any nonzero exit makes WriteRead return "Error".
        var cmd = string.Join(" && ", filePaths.Select(x => EmbeddedPaths.ScriptPaths.GetSha1Sum + " " + x));

        var output = client.WriteRead(cmd, false);
        if (output.EqualsOrdinal("Error"))
        {
            return false;
        }

        // Each output line must equal the hash at the same index, compared ordinally and
        // case-sensitively, and the counts must match, so hashes must be supplied in filePaths
        // order.
        return output.Split('\n').SequenceEqual(hashes);
    }

    /// <summary>
    /// The board's root password: the IIO_BOARD_PASSWORD environment variable, else the board image's default.
    /// </summary>
    internal static string BoardPassword(string imageDefault) =>
        Environment.GetEnvironmentVariable("IIO_BOARD_PASSWORD") is { Length: > 0 } password ? password : imageDefault;

    /// <summary>
    /// Connects as root with the board's password. The whole directory is uploaded in one call, and
    /// any failure throws to the caller.
    /// </summary>
    internal static void WriteFolderToEvb(DirectoryInfo directory, string destinationPath, string ipAddress)
    {
        LinuxPathValidator.ValidateFilePath(destinationPath, nameof(destinationPath));

        var user = "root";
        var password = BoardPassword("<password>");

        using var scp = new ScpClient(ipAddress, user, password);
        scp.Connect();

        Splat.LogHost.Default.Info($"Uploading Folder {directory.Name} to SD Card");
        scp.Upload(directory, destinationPath);
    }

    internal static void WriteFilesToEvb(IEnumerable<FileInfo> sourceFiles, string destinationPath, string ipAddress)
    {
        LinuxPathValidator.ValidateFilePath(destinationPath, nameof(destinationPath));
        Splat.LogHost.Default.Info($"Writing {sourceFiles.Count()} Linux config files to SD Card");

        var user = "root";
        var password = BoardPassword("<password>");
        // One connection serves every file, and files uploaded before a failure remain on the
        // board.
        using var scp = new ScpClient(ipAddress, user, password);
        scp.Connect();

        foreach (var file in sourceFiles)
        {
            // A failed file is logged and rethrown, so the caller knows the set is incomplete.
            try
            {
                Splat.LogHost.Default.Info($"SCP: Uploading {file.Name} to {destinationPath}");
                scp.Upload(file, destinationPath);
            }
            catch (Exception e)
            {
                Splat.LogHost.Default.Error($"Error transfering file {file.Name} over scp {e}.");
                throw;
            }
        }
    }

    /// <summary>
    /// Returns whether the port ended up open. An exception from Open is logged and ends the
    /// attempt at once; otherwise attempts stop once more than timeout milliseconds (default 100)
    /// have passed.
    /// </summary>
    internal static bool TryOpenSerialPort(ref SerialPort serialPort, int timeout = 100)
    {
        var cycleTime = new System.Diagnostics.Stopwatch();
        cycleTime.Start();
        while (!serialPort.IsOpen)
        {
            try
            {
                serialPort.Open();
            }
            catch (Exception e)
            {
                Splat.LogHost.Default.Error($"Serial Port {serialPort} failed to open with {e}");
                break;
            }

            if (cycleTime.ElapsedMilliseconds > timeout)
            {
                Splat.LogHost.Default.Warn($"Timout when reconnecting to serial port {serialPort}");
                break;
            }
        }
        cycleTime.Stop();
        return serialPort.IsOpen;
    }
    
    internal static string WriteRead(this SshClient sshClient, string cmd, bool isSilent = false)
    {
        return WriteRead(sshClient, cmd, TimeSpan.FromSeconds(30), isSilent);
    }

    internal static string WriteRead(this SshClient sshClient, string cmd, TimeSpan timeout, bool isSilent = false)
    {
        // Starts as the failure sentinel, so every exception path returns "Error": a null client,
        // a failed connect, a command timeout or a nonzero exit.
        string output = "Error";
        try
        {
            sshClient.AssertNotNull(nameof(sshClient));

            if (!sshClient.IsConnected)
            {
                sshClient.Connect();
            }

            var command = sshClient.CreateCommand(cmd);
            command.CommandTimeout = timeout;
            command.Execute();
            if (command.ExitStatus == 0)
            {
                // Only trailing newlines are removed, so a single-line reply such as a hash comes
                // back without its newline.
                output = command.Result.TrimEnd('\n');
            }
            else
            {
                // Thrown only to reach the catch below, which logs the exit code and stderr unless
                // isSilent is set.
                throw new Exception($"Linux command error-code {command.ExitStatus}: {command.Error}");
            }
        }
        catch (Exception e)
        {
            // isSilent suppresses only the log; the caller still receives "Error".
            if (!isSilent)
            {
                Splat.LogHost.Default.Error($"SSH Error during command: {cmd}.\nException: {e}");
            }
        }
        return output;
    }

    internal static string WriteRead(this SerialPort serialPort, string cmd,
        string regexPattern = "")
    {
        serialPort.AssertNotNull(
            "Null SerialPort passed to RunLinuxCommandOverSerialPort method");
        var timeout = 200;

        // Stale input and pending output are discarded, so the read below holds only the reply to
        // this command.
        serialPort.DiscardInBuffer();
        serialPort.DiscardOutBuffer();

        Thread.Sleep(timeout);
        Splat.LogHost.Default.Info($"Running command {cmd} over {serialPort.PortName}");
        serialPort.WriteLine(cmd);

        // No end marker is awaited: the reply is whatever arrives within this 200 ms wait, so
        // slower output is missed.
        Thread.Sleep(timeout);

        var result = serialPort.ReadExisting();

        // With a pattern, a match replaces the buffer with the matched text stripped of CR and LF
        // at both ends; with no match, the whole buffer is returned after logging.
        if (regexPattern != string.Empty)
        {
            var match = System.Text.RegularExpressions.Regex.Match(result, regexPattern);
            if (match.Success)
            {
                result = match.Value.TrimEnd('\r', '\n').TrimStart('\r', '\n');
            }
            else
            {
                Splat.LogHost.Default.Error($"Failed to find pattern {regexPattern} in buffer");
            }
        }

        return result;
    }
}
