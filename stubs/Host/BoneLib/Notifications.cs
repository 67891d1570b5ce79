// Stand-in for BoneLib.Notifications (in-game popups) — BoneLib is not on this machine; sends are printed and recorded.
namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title, Message;
        public NotificationType Type;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        public static readonly List<Notification> Sent = new();

        static Notifier() => StandIn.Host.Resetting += Sent.Clear;

        public static void Send(Notification n)
        {
            Sent.Add(n);
            Console.WriteLine($"[notification] {n.Type} \"{n.Title}\": {n.Message} ({n.PopupLength:0.#}s)");
        }
    }
}
