using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;

/// <summary>
/// Validates and sanitizes Linux file paths to prevent command injection attacks.
/// </summary>
internal static class LinuxPathValidator
{
    /// <summary>
    /// Maximum allowed length for a file path.
    /// </summary>
    private const int MaxPathLength = 4096;

    /// <summary>
    /// Regex pattern for dangerous shell metacharacters and escape sequences.
    /// Matches backticks, any $ (variables and command substitution), whitespace, quotes, backslashes,
    /// wildcards and control characters.
    /// </summary>
    private static readonly Regex DangerousPattern = new Regex(
        "[`\\x00-\\x1f\\s'\"\\\\$*?\\[]|[;|&><]",
        RegexOptions.Compiled);

    /// <summary>
    /// Validates a Linux file path for safety against command injection.
    /// </summary>
    /// <param name="path">The file path to validate.</param>
    /// <param name="paramName">The parameter name for ArgumentException messages.</param>
    /// <exception cref="ArgumentNullException">Thrown when path is null.</exception>
    /// <exception cref="ArgumentException">Thrown when path is invalid or contains dangerous characters.</exception>
    internal static void ValidateFilePath(string path, string paramName)
    {
        // Whitespace-only paths are reported as ArgumentNullException, the same as null.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentNullException(paramName, "File path cannot be null or empty.");
        }

        // Relative paths are refused, so every accepted path is absolute, such as
        // "/boot/config.txt".
        if (!path.StartsWith("/"))
        {
            throw new ArgumentException(
                $"File path must be an absolute Linux path (start with '/'): '{path}'", paramName);
        }

        // The length limit is checked before the regex, so very long input is never scanned.
        if (path.Length > MaxPathLength)
        {
            throw new ArgumentException(
                $"File path exceeds maximum length of {MaxPathLength}: '{path}'", paramName);
        }

        // Rejects backticks, $, whitespace, quotes, backslashes, * ? [, ; | & > <, and control
        // characters 0x00–0x1F, which include newline, so callers can join paths into commands unquoted.
        if (DangerousPattern.IsMatch(path))
        {
            throw new ArgumentException(
                $"File path contains invalid or dangerous characters: '{path}'", paramName);
        }
    }

    /// <summary>
    /// Validates a collection of Linux file paths for safety.
    /// </summary>
    /// <param name="paths">The collection of file paths to validate.</param>
    /// <param name="paramName">The parameter name for ArgumentException messages.</param>
    /// <exception cref="ArgumentNullException">Thrown when paths is null.</exception>
    /// <exception cref="ArgumentException">Thrown when any path is invalid.</exception>
    internal static void ValidateFilePaths(IEnumerable<string> paths, string paramName)
    {
        // A null collection throws, but an empty one passes with no checks.
        if (paths == null)
        {
            throw new ArgumentNullException(paramName, "File paths collection cannot be null.");
        }

        foreach (var path in paths)
        {
            // Every path is reported under the collection's parameter name. The first bad path
            // throws and stops the check.
            ValidateFilePath(path, paramName);
        }
    }

    /// <summary>
    /// Validates a shell argument by rejecting dangerous characters.
    /// Use for arguments that will be interpolated into shell command strings (not file paths).
    /// </summary>
    /// <param name="value">The shell argument value to validate.</param>
    /// <param name="paramName">The parameter name for ArgumentException messages.</param>
    /// <exception cref="ArgumentNullException">Thrown when value is null.</exception>
    /// <exception cref="ArgumentException">Thrown when value is invalid or contains dangerous characters.</exception>
    internal static void ValidateShellArgument(string value, string paramName)
    {
        // Same character rules as file paths, but with no leading '/' or length requirement.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentNullException(paramName, "Shell argument cannot be null or empty.");
        }

        if (DangerousPattern.IsMatch(value))
        {
            throw new ArgumentException(
                $"Shell argument contains invalid or dangerous characters: '{value}'", paramName);
        }
    }
}
