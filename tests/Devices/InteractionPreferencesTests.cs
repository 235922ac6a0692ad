/*
 * Checks that interaction preferences persist through the settings file under the runtime root. A
 * microphone switch record, written through a save callback, is read back by a fresh Load, and
 * Load repairs the hotkey map and drops a restore record with bad roles while keeping the other
 * settings. Each test gets its own temporary root, set in the constructor and then restored and
 * deleted in Dispose.
 */
using TaldeRen.App;

namespace TaldeRen.Tests.Devices;

/// <summary>
/// Tests in this collection change a process-wide environment variable, so they must not run
/// alongside each other.
/// </summary>
[CollectionDefinition("TALDEREN_HOME", DisableParallelization = true)]
public sealed class RuntimeRootCollection;

/// <summary>Points the runtime root (TALDEREN_HOME) at a fresh folder for each test, while no other test runs.</summary>
[Collection("TALDEREN_HOME")]
public sealed class InteractionPreferencesTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor overwrites it, so Dispose can put back the previous value,
    /// null included.
    /// </summary>
    readonly string? previousHome = Environment.GetEnvironmentVariable("TALDEREN_HOME");
    readonly string home = Directory.CreateTempSubdirectory("talderen-interaction-").FullName;

    public InteractionPreferencesTests() => Environment.SetEnvironmentVariable("TALDEREN_HOME", home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TALDEREN_HOME", previousHome);
        Directory.Delete(home, true);
    }

    void WriteSettings(string json)
    {
        Directory.CreateDirectory(Path.Combine(home, ".runtime"));
        // This is the path Load is expected to read, so the theories can hand it raw JSON.
        File.WriteAllText(Path.Combine(home, ".runtime", "interaction-settings.json"), json);
    }

    [Fact]
    public void SwitchRecordSurvivesARestartAndRestoresFromIt()
    {
        var policy = new FakeMicrophonePolicy();
        var running = InteractionPreferences.Load();
        // The callback stores the record on the running instance and saves it, as the app does
        // before changing a default.
        SystemMicrophone.Switch(policy, "cable", "mic", state => { running.MicrophoneRestore = state; running.Save(); });

        // A second Load stands in for a restart, so the record can only come from the file.
        var restarted = InteractionPreferences.Load();

        Assert.Equal("cable", restarted.MicrophoneRestore!.CableId);
        // Null means nothing was left pending; mic,mic,headset is the fake's starting state.
        Assert.Null(SystemMicrophone.Restore(policy, restarted.MicrophoneRestore));
        Assert.Equal("mic,mic,headset", policy.Roles);
    }

    /// <summary>
    /// Cases: an unknown key is dropped and a null one refilled; Ctrl+Alt+O and Shift+G are
    /// replaced by Ctrl+Alt+T; empty bindings stay empty.
    /// </summary>
    [Theory]
    [InlineData("""{"听译开关":"Ctrl+Alt+Y","旧命令":"Ctrl+Alt+Q","全局听译":null}""", "Ctrl+Alt+Y")]
    [InlineData("""{"听译开关":"Ctrl+Alt+O"}""", "Ctrl+Alt+T")]
    [InlineData("""{"听译开关":"Shift+G"}""", "Ctrl+Alt+T")]
    [InlineData("""{"听译开关":"","全局听译":""}""", "")]
    public void LoadRepairsHotkeysAndKeepsTheOtherSettings(string hotkeys, string listenKey)
    {
        WriteSettings($$"""{"CloseToTray":false,"Hotkeys":{{hotkeys}}}""");

        var loaded = InteractionPreferences.Load();

        Assert.False(loaded.CloseToTray);
        // Whatever the file held, the key set ends up equal to the defaults.
        Assert.Equal(InteractionPreferences.Defaults().Keys.Order(), loaded.Hotkeys.Keys.Order());
        Assert.Equal(listenKey, loaded.Hotkeys["听译开关"]);
        // The second key is refilled with Ctrl+Alt+G, unless the case blanks both keys.
        Assert.Equal(listenKey == "" ? "" : "Ctrl+Alt+G", loaded.Hotkeys["全局听译"]);
    }

    [Theory]
    [InlineData("""{"0":"a","3":"b"}""")]
    [InlineData("""{"0":"a","1":"b","2":"c","-1":"d"}""")]
    public void LoadDropsARestoreRecordWithRolesOutsideZeroToTwo(string previous)
    {
        // With three dollar signs the {{{previous}}} hole adds no braces of its own, so the case's
        // object becomes the Previous map as written.
        WriteSettings($$$"""{"CloseToTray":false,"MicrophoneRestore":{"CableId":"cable","Previous":{{{previous}}}}}""");

        var loaded = InteractionPreferences.Load();

        // A role of 3 or -1 discards the whole record, not just that entry, while CloseToTray
        // still loads as false.
        Assert.Null(loaded.MicrophoneRestore);
        Assert.False(loaded.CloseToTray);
    }
}
