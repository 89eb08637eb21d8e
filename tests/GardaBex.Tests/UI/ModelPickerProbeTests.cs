using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Tests.App;
using GardaBex.Tests.Sessions;
using GardaBex.UI.ModelPicker;

namespace GardaBex.Tests.UI;

/// <summary>
/// The model probe as the app starts it, in a real PTY, against a script in claude's place that draws
/// the banner and the /model picker with escape sequences between the glyphs and answers each key
/// press with "not supported", so the walk is short. The probe's folder goes under the temp root.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class ModelPickerProbeTests : StandInSessionsBase
{
    [Fact]
    public async Task Probe_reads_the_picker_through_colours_titles_and_cursor_moves()
    {
        var claude = Path.Combine(Root, "claude");
        File.WriteAllText(claude, """
            #!/bin/sh
            stty raw -echo
            printf '\033[1mClaude\033[0m\033]0;claude\007 Code\033[?25l v2\n'
            head -c 7 >/dev/null
            printf 'Select\033=\033[Cmodel\n\342\235\257 1. Opus \342\234\224\033[5COpus 4.7 \302\267 Most capable\n  2. Haiku\033[6CHaiku 4.5 \302\267 Fastest\n\n\342\227\213 Low\n\342\227\211 High effort (default)\n'
            while head -c 3 >/dev/null; do printf 'not supported\n'; done
            """);
        File.SetUnixFileMode(claude, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = new JsonSettingsStore(Path.Combine(Root, "settings.json"), DefaultFileSystem.Instance, TestBoard.Log);
        await settings.SaveAsync(Settings.Default with { ClaudeExecutablePath = claude });
        var probe = new BoardModelPickerProbeService(new ConPtySessionFactory(), settings, SystemClock.Instance, TestBoard.Log, new InlineDispatcher())
        {
            TrustPromptTimeout = TimeSpan.Zero,
            FinalDrainDelay = TimeSpan.Zero,
        };

        await probe.StartAsync(CancellationToken.None);

        var result = probe.CurrentResult!;
        Assert.Equal((true, "opus", "high"), (result.Succeeded, result.RecommendedModelAlias, result.RecommendedEffortLevel));
        Assert.Equal(["opus", "haiku"], result.Models.Select(m => m.Alias));
    }
}
