// Stand-in for LabFusion (multiplayer mod: server state) — LabFusion is not on this machine.
namespace LabFusion.Network;

public static class NetworkInfo
{
    /// <summary>Set by the host: whether the player is in a server.</summary>
    public static bool HasServer { get; set; }
}
