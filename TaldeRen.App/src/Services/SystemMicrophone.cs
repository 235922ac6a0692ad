/*
 * Switches the Windows default recording device to the virtual cable for the three roles (0
 * console, 1 multimedia, 2 communications) and puts the earlier devices back. The record of what
 * to put back is persisted before anything changes, so a crash mid-switch still leaves it. Restore
 * touches only roles that still point at the cable: a role the user changed by hand afterwards is
 * kept. Roles that fail to restore stay in the returned record for a later retry.
 */
namespace TaldeRen.App.Services;

/// <summary>
/// Reads and sets the default recording endpoint per role; GetDefault is null when there is none.
/// </summary>
public interface IMicrophonePolicy
{
    string? GetDefault(int role);
    void SetDefault(int role, string deviceId);
}

/// <summary>
/// Previous maps role to the device id the role had before the switch.
/// </summary>
public sealed record MicrophoneRestoreState
{
    public string CableId { get; init; } = "";
    public Dictionary<int, string> Previous { get; init; } = new();
}

public static class SystemMicrophone
{
    static readonly int[] Roles = [0, 1, 2];

    /// <summary>
    /// A role whose default is missing or already the cable (an earlier switch still in effect) is
    /// recorded with physicalId, so the cable is never what a restore puts back. A failure rolls
    /// the switched roles back, persists what is still pending and rethrows.
    /// </summary>
    public static void Switch(IMicrophonePolicy policy, string cableId, string? physicalId, Action<MicrophoneRestoreState?> persist)
    {
        var previous = new Dictionary<int, string>();
        foreach (var role in Roles)
        {
            var current = policy.GetDefault(role);
            var target = current is null || current == cableId ? physicalId : current;
            if (target is not null) previous[role] = target;
        }
        var state = new MicrophoneRestoreState { CableId = cableId, Previous = previous };
        persist(state);
        try
        {
            foreach (var role in Roles) policy.SetDefault(role, cableId);
        }
        catch
        {
            persist(Restore(policy, state));
            throw;
        }
    }

    /// <summary>
    /// Returns null when every recorded role is settled, or the record of the roles still pending.
    /// </summary>
    public static MicrophoneRestoreState? Restore(IMicrophonePolicy policy, MicrophoneRestoreState state)
    {
        var pending = new Dictionary<int, string>();
        foreach (var (role, id) in state.Previous)
        {
            if (policy.GetDefault(role) != state.CableId) continue;
            try { policy.SetDefault(role, id); }
            catch (Exception) { pending[role] = id; }
        }
        return pending.Count == 0 ? null : state with { Previous = pending };
    }
}
