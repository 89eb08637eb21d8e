/*
 * Validates spawn options, splits the command line into an executable and one argument string, and
 * asks the PTY library to start the process. The library is given a copy of the supplied
 * environment, and the resulting connection is wrapped in a ConPtySession. Failures other than
 * cancellation and argument errors are rethrown as PtySpawnException naming the command line.
 */
using System.Collections.Generic;
using Porta.Pty;

namespace GardaBex.ConPty;

public sealed class ConPtySessionFactory : IPtySessionFactory
{
    public async Task<IPtySession> SpawnAsync(PtySpawnOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.CommandLine))
        {
            throw new ArgumentException("CommandLine is required.", nameof(options));
        }
        if (string.IsNullOrWhiteSpace(options.WorkingDirectory))
        {
            throw new ArgumentException("WorkingDirectory is required.", nameof(options));
        }
        // Checked up front so a missing directory surfaces as ArgumentException rather than as a
        // spawn failure.
        if (!System.IO.Directory.Exists(options.WorkingDirectory))
        {
            throw new ArgumentException($"Working directory does not exist: {options.WorkingDirectory}", nameof(options));
        }
        if (options.Environment is null)
        {
            throw new ArgumentNullException(nameof(options),
                "PtySpawnOptions.Environment is required; pass a populated dictionary.");
        }

        ct.ThrowIfCancellationRequested();

        // Runs outside the try below, so its ArgumentException reaches the caller unwrapped.
        var (app, args) = SplitCommandLine(options.CommandLine);

        // The environment is copied into a new dictionary, so later changes to the caller's
        // dictionary do not affect the spawn.
        var ptyOptions = new PtyOptions
        {
            App                = app,
            CommandLine        = args,
            VerbatimCommandLine = true,
            Cwd                = options.WorkingDirectory,
            Cols               = options.Columns,
            Rows               = options.Rows,
            Environment        = new Dictionary<string, string>(options.Environment),
        };

        try
        {
            var connection = await PtyProvider.SpawnAsync(ptyOptions, ct).ConfigureAwait(false);
            return new ConPtySession(connection);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ArgumentException)
        {
            throw new PtySpawnException($"Failed to spawn '{options.CommandLine}'.", ex);
        }
    }

    /// <summary>
    /// After leading whitespace is trimmed, a quoted executable runs to the next quote, and an
    /// unquoted one ends at the first space. Everything after it, trimmed at the start, becomes a
    /// single argument, or none if empty; "cmd" gives app "cmd" and no arguments.
    /// </summary>
    internal static (string App, string[] CommandLine) SplitCommandLine(string commandLine)
    {
        var trimmed = commandLine.TrimStart();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("CommandLine is empty.", nameof(commandLine));
        }

        string app;
        int rest;
        if (trimmed[0] == '"')
        {
            var closeQuote = trimmed.IndexOf('"', 1);
            if (closeQuote < 0)
            {
                throw new ArgumentException("CommandLine has unbalanced double-quote around the executable.", nameof(commandLine));
            }
            // For "a b" c, closeQuote is 4, app is a b, rest is 5, and the remainder becomes c.
            app = trimmed.Substring(1, closeQuote - 1);
            rest = closeQuote + 1;
        }
        else
        {
            var space = trimmed.IndexOf(' ');
            if (space < 0)
            {
                return (trimmed, Array.Empty<string>());
            }
            app = trimmed[..space];
            rest = space;
        }

        // A closing quote at the very end makes rest equal the length, giving no arguments.
        var remainder = rest < trimmed.Length ? trimmed[rest..].TrimStart() : string.Empty;
        return remainder.Length == 0
            ? (app, Array.Empty<string>())
            : (app, new[] { remainder });
    }
}
