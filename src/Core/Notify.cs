/*
 * Sends a BoneLib warning popup titled MapDestruction, and returns without sending when the
 * Notifications setting is missing or off. A failure in Notifier.Send is logged at debug level and
 * not rethrown.
 */
using System;
using BoneLib.Notifications;

namespace MapDestruction.Core;

/// <summary>
/// BoneLib 알림 팝업. 설정에서 알림을 끄면 아무것도 보내지 않는다.
/// </summary>
public static class Notify
{
    public static void Warning(string text, float seconds)
    {
        if (Settings.Notifications == null || !Settings.Notifications.Value) return;
        try
        {
            Notifier.Send(new Notification
            {
                Title = "MapDestruction",
                Message = text,
                Type = NotificationType.Warning,
                PopupLength = seconds,
                ShowTitleOnPopup = true,
            });
        }
        catch (Exception ex) { Log.Debug("알림 표시 실패: " + ex.Message); }
    }
}
