/*
 * Checks the skin catalog against skin folders written into a per-test temp directory under two
 * roots, "builtin" and "user". Manifests come from the V1 and V2 string builders, and the Skin
 * helper writes them with any extra files. A first Refresh is asserted for which skins load, which
 * fail and on which field, how FindById resolves, and which tweaks a manifest gains. Turning the
 * user gate off and refreshing again leaves only the built-in skins and no failures.
 */
using GardaBex.Core.Notifications;
using GardaBex.Skins;
using Serilog.Core;

namespace GardaBex.Tests.Skins;

public sealed class SkinCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder. Dispose removes
    /// it with everything the Skin helper wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gbx-skins-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A schema-1 manifest with a renders list and a fallback. Extra is spliced in just before the
    /// closing brace, so it must begin with a comma, as TurnEndSound does.
    /// </summary>
    private static string V1(string id, string extra = "") =>
        $$"""{"schema":"gardabex-skin/1","id":"{{id}}","name":"N","version":"1.0.0","size":{"width":100,"height":100},"renders":["Running"],"fallback":"default-card"{{extra}}}""";

    /// <summary>
    /// Four dollar signs are needed because the JSON ends in a run of three closing braces, which
    /// must stay literal; only {{{{id}}}} interpolates. A schema-2 manifest declares states with a
    /// "*" entry naming idle.webm, and has no renders or fallback.
    /// </summary>
    private static string V2(string id) =>
        $$$$"""{"schema":"gardabex-skin/2","id":"{{{{id}}}}","name":"N","version":"1.0.0","size":{"width":100,"height":100},"states":{"*":{"animations":["idle.webm"]}}}""";

    /// <summary>
    /// Adds a turn-end sound pointing at tone.wav with the label "Chime". The leading comma lets it
    /// be appended as V1's extra.
    /// </summary>
    private const string TurnEndSound = ""","sounds":{"turn-end":{"file":"tone.wav","label":"Chime"}}""";

    /// <summary>Writes a skin folder: manifest.json (when given) plus each named file.</summary>
    private string Skin(string root, string folder, string? manifest, params (string Name, byte[] Bytes)[] files)
    {
        // Root is "builtin" or "user", and the returned path is used later to build the expected
        // sound path.
        var path = Path.Combine(_dir, root, folder);
        Directory.CreateDirectory(path);
        // A null manifest leaves the folder without manifest.json, which the "stray" skin relies
        // on.
        if (manifest is not null) File.WriteAllText(Path.Combine(path, "manifest.json"), manifest);
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(path, name), bytes);
        return path;
    }

    /// <summary>A 16-bit mono 8 kHz PCM WAV of four samples.</summary>
    private static byte[] Wav()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        short[] samples = [0, 1000, -1000, 0];
        // The RIFF size covers everything after the first 8 bytes: 4 for "WAVE", 24 for the fmt
        // chunk and 8 for the data header make 36, plus 4 samples × 2 bytes = 44.
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        // Fmt chunk of 16 bytes: PCM format 1, one channel, 8000 Hz, byte rate 16000 (8000 × 1
        // channel × 2 bytes), block align 2, 16 bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        // Flushed so every written byte is in the MemoryStream before ToArray copies it.
        w.Flush();
        return ms.ToArray();
    }

    [Fact]
    public void Refresh_lists_valid_skins_as_loaded_and_broken_ones_with_their_reason()
    {
        byte[] html = "<html></html>"u8.ToArray();
        // The fully valid V1 skin: it has index.html and a real WAV behind its turn-end sound. Its
        // path is kept to check the sound path later.
        var neon = Skin("builtin", "neon", V1("neon", TurnEndSound), ("index.html", html), ("tone.wav", Wav()));
        // V2 skins load with only their animation file and no index.html, as glow and mood show.
        Skin("builtin", "glow", V2("glow"), ("idle.webm", [1]));
        // Reuses the built-in id "neon". It is expected to fail on field "id" while the built-in
        // neon loads.
        Skin("user", "neon", V1("neon"), ("index.html", html));
        Skin("user", "mood", V2("mood"), ("idle.webm", [1]));
        // A V1 manifest without index.html, expected to fail on "index.html".
        Skin("user", "plain", V1("plain"));
        // Has tone.wav, but its bytes are not a WAV, so the failure points at
        // "sounds.turn-end.file".
        Skin("user", "hush", V1("hush", TurnEndSound), ("index.html", html), ("tone.wav", "not a wav"u8.ToArray()));
        Skin("user", "stray", null);
        // The lambda reads this local at each Refresh, so setting it to false below changes the
        // next refresh.
        var userAllowed = true;
        // "#FFFFFF" turns up as the default of the overlay-color tweak asserted below.
        var catalog = new SkinCatalog(Path.Combine(_dir, "builtin"), Path.Combine(_dir, "user"), Logger.None, "#FFFFFF", () => userAllowed);

        catalog.Refresh();

        // Both lists are sorted with Order, so the assertions do not depend on the order in which
        // directories are enumerated.
        Assert.Equal(["glow BuiltIn", "mood User", "neon BuiltIn"],
            catalog.LoadedSkins.Select(s => $"{s.Manifest.Id} {s.Source}").Order());
        Assert.Equal(["hush sounds.turn-end.file", "neon id", "plain index.html", "stray manifest.json"],
            catalog.FailingSkins.Select(f => $"{Path.GetFileName(f.FolderPath)} {f.Field}").Order());
        // "NEON" finds the skin with id "neon", so the lookup ignores case. The sound path lies in
        // the built-in folder, and the "turn-end" key maps to FinishNotificationKind.TurnEnd.
        Assert.Equal(new LoadedSkinSound(Path.Combine(neon, "tone.wav"), "Chime"), catalog.FindById("NEON")!.Sounds[FinishNotificationKind.TurnEnd]);
        // Only the host-generated (v2 states, no index.html) layout gets the overlay-color tweak.
        Assert.Equal(new TweakSchema.ColorTweak("overlay-color", "Overlay color", "#FFFFFF"), Assert.Single(catalog.FindById("glow")!.Manifest.Tweaks));
        Assert.Empty(catalog.FindById("neon")!.Manifest.Tweaks);

        // With the user root disallowed, its duplicate, invalid and missing-manifest folders are
        // no longer reported as failing either.
        userAllowed = false;
        catalog.Refresh();

        Assert.Equal(["glow", "neon"], catalog.LoadedSkins.Select(s => s.Manifest.Id).Order());
        Assert.Empty(catalog.FailingSkins);
    }
}
