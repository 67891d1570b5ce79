/*
 * Reports whether the LabFusion networking layer says a server is active. It finds that flag by
 * reflection, so nothing breaks when LabFusion is absent. On level load, the first time a server
 * is seen, it writes one log line and shows an on-screen warning.
 */
using System;
using System.Reflection;

namespace MapDestruction.Core;

/// <summary>
/// LabFusion 멀티플레이어 감지. 파괴는 각자의 화면에서만 일어나고 동기화하지 않으므로
/// 서버에 들어가면 한 번 경고한다.
/// </summary>
public static class FusionCompat
{
    private static PropertyInfo? _hasServer;
    private static bool _looked;
    private static bool _warned;

    public static bool InServer()
    {
        try
        {
            // The assembly search runs on the first call only. A miss is cached too: _hasServer
            // stays null, so later calls return false without searching again.
            if (!_looked)
            {
                _looked = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!asm.GetName().Name!.StartsWith("LabFusion", StringComparison.OrdinalIgnoreCase)) continue;
                    _hasServer = asm.GetType("LabFusion.Network.NetworkInfo")?.GetProperty("HasServer", BindingFlags.Public | BindingFlags.Static);
                    if (_hasServer != null) break;
                }
            }
            return _hasServer != null && _hasServer.GetValue(null) is bool b && b;
        }
        catch { return false; }
    }

    public static void CheckOnLevelLoad()
    {
        if (_warned || !InServer()) return;
        _warned = true;
        Log.Msg("[멀티플레이] LabFusion 서버에 있음 — 파괴는 내 화면에서만 보이고 다른 사람에게는 동기화되지 않음");
        Notify.Warning("Multiplayer: destruction is local only (not synced to other players)", 6f);
    }
}
