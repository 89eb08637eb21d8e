using System.Globalization;
using System.Text.RegularExpressions;

namespace GardaBex.Git;

/// <summary>
/// Parses the stdout of <c>git diff --find-renames --no-color</c> into a <see cref="DiffModel"/>.
/// Every line is stamped with the origin the caller passes.
/// </summary>
public static partial class GitDiffParser
{
    [GeneratedRegex(@"^@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@")]
    private static partial Regex HunkHeader();

    public static DiffModel Parse(String unifiedDiff, DiffOrigin origin)
    {
        var files = new List<DiffFile>();
        if (string.IsNullOrEmpty(unifiedDiff))
        {
            return new DiffModel(files);
        }

        FileBuilder? file = null;
        List<DiffLine>? hunkLines = null;
        int oldLine = 0, newLine = 0;

        foreach (var raw in unifiedDiff.Split('\n'))
        {
            var line = raw.EndsWith('\r') ? raw[..^1] : raw;

            if (line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                if (file != null) files.Add(file.Build());
                file = new FileBuilder();
                hunkLines = null;
                // "diff --git a/X b/Y": the headers below override these when present.
                var rest = line["diff --git ".Length..];
                var split = rest.IndexOf(" b/", StringComparison.Ordinal);
                if (split > 0 && rest.StartsWith("a/", StringComparison.Ordinal))
                {
                    file.OldPath = rest[2..split];
                    file.NewPath = rest[(split + 3)..];
                }
                continue;
            }

            if (file == null) continue;

            if (hunkLines == null)
            {
                if (line.StartsWith("new file mode", StringComparison.Ordinal)) file.Kind = DiffFileChangeKind.Added;
                else if (line.StartsWith("deleted file mode", StringComparison.Ordinal)) file.Kind = DiffFileChangeKind.Deleted;
                else if (line.StartsWith("rename from ", StringComparison.Ordinal)) { file.Kind = DiffFileChangeKind.Renamed; file.OldPath = line["rename from ".Length..]; }
                else if (line.StartsWith("rename to ", StringComparison.Ordinal)) file.NewPath = line["rename to ".Length..];
                else if (line.StartsWith("copy from ", StringComparison.Ordinal)) { file.Kind = DiffFileChangeKind.Copied; file.OldPath = line["copy from ".Length..]; }
                else if (line.StartsWith("copy to ", StringComparison.Ordinal)) file.NewPath = line["copy to ".Length..];
                else if (line.StartsWith("Binary files ", StringComparison.Ordinal) || line.StartsWith("GIT binary patch", StringComparison.Ordinal)) file.IsBinary = true;
                else if (line.StartsWith("--- ", StringComparison.Ordinal))
                {
                    var p = line[4..].TrimEnd('\t'); // git appends a tab when the path holds a space
                    if (p.StartsWith("a/", StringComparison.Ordinal)) file.OldPath = p[2..];
                }
                else if (line.StartsWith("+++ ", StringComparison.Ordinal))
                {
                    var p = line[4..].TrimEnd('\t');
                    if (p.StartsWith("b/", StringComparison.Ordinal)) file.NewPath = p[2..];
                }
            }

            if (line.StartsWith("@@ ", StringComparison.Ordinal))
            {
                var m = HunkHeader().Match(line);
                if (!m.Success) continue;
                oldLine = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                newLine = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                hunkLines = new List<DiffLine>();
                file.Hunks.Add(new DiffHunk(line, hunkLines));
                continue;
            }

            if (hunkLines == null || line.Length == 0) continue;

            switch (line[0])
            {
                case ' ':
                    hunkLines.Add(new DiffLine(DiffLineKind.Context, line[1..], oldLine++, newLine++, origin));
                    break;
                case '+':
                    hunkLines.Add(new DiffLine(DiffLineKind.Added, line[1..], null, newLine++, origin));
                    break;
                case '-':
                    hunkLines.Add(new DiffLine(DiffLineKind.Deleted, line[1..], oldLine++, null, origin));
                    break;
                // '\ No newline at end of file' and anything else is skipped.
            }
        }

        if (file != null) files.Add(file.Build());
        return new DiffModel(files);
    }

    private sealed class FileBuilder
    {
        public String OldPath = "";
        public String NewPath = "";
        public DiffFileChangeKind Kind = DiffFileChangeKind.Modified;
        public Boolean IsBinary;
        public readonly List<DiffHunk> Hunks = new();

        public DiffFile Build() => new(
            Kind == DiffFileChangeKind.Deleted ? OldPath : NewPath,
            Kind is DiffFileChangeKind.Renamed or DiffFileChangeKind.Copied ? OldPath : null,
            Kind,
            IsBinary,
            Hunks);
    }
}
