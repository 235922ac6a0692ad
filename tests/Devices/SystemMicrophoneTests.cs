namespace TaldeRen.Tests.Devices;

/// <summary>Windows' default recording device per role, with devices that can be unplugged.</summary>
sealed class FakeMicrophonePolicy : IMicrophonePolicy
{
    /// <summary>
    /// Roles 0 and 1 start on mic and role 2 on headset, which is the mic,mic,headset string the
    /// tests compare against.
    /// </summary>
    public readonly Dictionary<int, string> Defaults = new() { [0] = "mic", [1] = "mic", [2] = "headset" };
    public readonly HashSet<string> Unplugged = [];
    public int? FailingRole;
    /// <summary>
    /// Ordered by role, so a missing role only shortens the list.
    /// </summary>
    public string Roles => string.Join(",", Defaults.OrderBy(p => p.Key).Select(p => p.Value));
    public string? GetDefault(int role) => Defaults.GetValueOrDefault(role);
    public void SetDefault(int role, string deviceId)
    {
        // Lets a test simulate an unplugged device or one role that refuses to change.
        if (Unplugged.Contains(deviceId) || role == FailingRole) throw new InvalidOperationException("device not present");
        Defaults[role] = deviceId;
    }
}

public class SystemMicrophoneTests
{
    [Fact]
    public void SwitchRecordsEachRoleBeforeChangingItAndRestorePutsThemBack()
    {
        var policy = new FakeMicrophonePolicy();
        MicrophoneRestoreState? saved = null;
        string? defaultWhenSaved = null;
        // Reading role 2 inside the callback proves the record was saved while the old default was
        // still in place.
        SystemMicrophone.Switch(policy, "cable", "mic", state => { saved = state; defaultWhenSaved = policy.GetDefault(2); });

        Assert.Equal("headset", defaultWhenSaved);
        Assert.Equal("cable,cable,cable", policy.Roles);
        Assert.Equal(new Dictionary<int, string> { [0] = "mic", [1] = "mic", [2] = "headset" }, saved!.Previous);
        Assert.Null(SystemMicrophone.Restore(policy, saved));
        Assert.Equal("mic,mic,headset", policy.Roles);
    }

    [Fact]
    public void SwitchWhileTheCableIsAlreadyDefaultNeverRecordsTheCable()
    {
        var policy = new FakeMicrophonePolicy();
        policy.Defaults[1] = "cable";
        policy.Defaults.Remove(2);
        MicrophoneRestoreState? saved = null;
        // Role 1 already holds the cable and role 2 has no default, so both are recorded as the
        // fallback usb rather than as the cable.
        SystemMicrophone.Switch(policy, "cable", "usb", state => saved = state);

        Assert.Equal(new Dictionary<int, string> { [0] = "mic", [1] = "usb", [2] = "usb" }, saved!.Previous);
    }

    [Fact]
    public void FailedSwitchRollsBackTheSwitchedRolesAndClearsTheRecord()
    {
        var policy = new FakeMicrophonePolicy { FailingRole = 2 };
        var saves = new List<MicrophoneRestoreState?>();

        // saves.Add collects each callback call: the first saves the record, and the second clears
        // it with null after roles 0 and 1 are put back.
        Assert.Throws<InvalidOperationException>(() => SystemMicrophone.Switch(policy, "cable", "mic", saves.Add));
        Assert.Equal("mic,mic,headset", policy.Roles);
        Assert.Equal(2, saves.Count);
        Assert.Null(saves[1]);
    }

    [Fact]
    public void RestoreKeepsHandChangedRolesAndKeepsFailedRolesPending()
    {
        var policy = new FakeMicrophonePolicy();
        MicrophoneRestoreState? saved = null;
        SystemMicrophone.Switch(policy, "cable", "mic", state => saved = state);
        // Role 0 is changed by hand and role 2's device is gone, so Restore leaves role 0 alone
        // and cannot restore role 2.
        policy.Defaults[0] = "speakerphone";
        policy.Unplugged.Add("headset");

        var pending = SystemMicrophone.Restore(policy, saved!);

        // Role 1 returns to mic, while role 2 stays on cable until its device is back.
        Assert.Equal("speakerphone,mic,cable", policy.Roles);
        Assert.Equal(new Dictionary<int, string> { [2] = "headset" }, pending!.Previous);
        Assert.Equal("cable", pending.CableId);
        policy.Unplugged.Clear();
        Assert.Null(SystemMicrophone.Restore(policy, pending));
        Assert.Equal("headset", policy.Defaults[2]);
    }
}
