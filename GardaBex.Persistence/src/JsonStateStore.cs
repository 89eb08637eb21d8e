using System.Collections.Generic;
using System.Text.RegularExpressions;
using GardaBex.Persistence.Models;
using Serilog;

namespace GardaBex.Persistence;

/// <summary>
/// Concrete <see cref="IStateStore"/> backed by a single JSON file inside
/// <c>%LOCALAPPDATA%\Ixberix-Data</c>. Thin subclass of <see cref="JsonStore{T}"/>
/// specialised for the <see cref="BoardState"/> shape.
/// </summary>
public sealed partial class JsonStateStore : JsonStore<BoardState>, IStateStore
{
    /// <summary>
    /// Constructs a store bound to today's
    /// <c>%LOCALAPPDATA%\Ixberix-Data\state.json</c>.
    /// </summary>
    public JsonStateStore(IFileSystem fileSystem, ILogger logger)
        : this(PersistencePaths.StateFilePath, fileSystem, logger)
    {
    }

    /// <summary>
    /// Constructs a store bound to an explicit file path. Used by tests and the
    /// legacy-data migration seam.
    /// </summary>
    public JsonStateStore(string path, IFileSystem fileSystem, ILogger logger)
        : base(path, fileSystem, logger)
    {
    }

    /// <inheritdoc />
    protected override BoardState CreateDefault() => BoardState.Empty;

    /// <inheritdoc />
    protected override BoardState PostProcess(BoardState value)
    {
        // Per-field range validation. Any out-of-range slot / terminal value is
        // nulled (with a warning log) rather than rejecting the whole state
        // — the rest of the persisted state is still good.
        if (value.Sessions.Count == 0)
        {
            // An empty session list returns the same instance, so no new record is allocated.
            return value; // fast path: no sessions, nothing to validate
        }

        var cleaned = new List<PersistedSession>(value.Sessions.Count);
        var anyChanged = false;

        foreach (var session in value.Sessions)
        {
            // Each bad field is nulled on its own, so the session keeps its other valid values.
            var current = session;

            // A null field means "not set" and is never out of range; only present values are
            // checked.
            var slotOutOfRange =
                session.SlotNumber is { } slot && (slot < 1 || slot > 9);
            var fontOutOfRange =
                session.TerminalFontSize is { } font && (font < 10 || font > 24);
            var lineHeightOutOfRange =
                session.TerminalLineHeight is { } lh && (lh < 1.0 || lh > 1.5);
            // The pattern accepts only "#" followed by exactly six hex digits, so "#FFF" or
            // "#FF000080" are nulled.
            var accentMalformed =
                session.AccentColor is { } accent
                && !AccentColorHexRegex().IsMatch(accent);

            if (slotOutOfRange)
            {
                Logger.Warning(
                    "PersistedSession {SessionId}: SlotNumber {Slot} out of range; nulling.",
                    session.Id,
                    session.SlotNumber);
                current = current with { SlotNumber = null };
            }

            if (fontOutOfRange)
            {
                Logger.Warning(
                    "PersistedSession {SessionId}: TerminalFontSize {FontSize} out of range ([10,24] pt); nulling.",
                    session.Id,
                    session.TerminalFontSize);
                current = current with { TerminalFontSize = null };
            }

            if (lineHeightOutOfRange)
            {
                Logger.Warning(
                    "PersistedSession {SessionId}: TerminalLineHeight {LineHeight} out of range ([1.0,1.5]); nulling.",
                    session.Id,
                    session.TerminalLineHeight);
                current = current with { TerminalLineHeight = null };
            }

            if (accentMalformed)
            {
                Logger.Warning(
                    "PersistedSession {SessionId}: AccentColor \"{AccentColor}\" is not a valid #RRGGBB hex string; nulling.",
                    session.Id,
                    session.AccentColor);
                current = current with { AccentColor = null };
            }

            if (slotOutOfRange || fontOutOfRange || lineHeightOutOfRange || accentMalformed)
            {
                anyChanged = true;
            }

            cleaned.Add(current);
        }

        // The original state is returned when nothing was nulled, so UpdateAsync sees no change
        // and skips the write.
        return anyChanged ? value with { Sessions = cleaned } : value;
    }

    [GeneratedRegex(@"^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex AccentColorHexRegex();
}
