// Stand-in for the ACadSharp library: notifications that the readers and writers send.
namespace ACadSharp.IO;

public enum NotificationType { NotImplemented, None, NotSupported, Warning, Error }

public sealed class NotificationEventArgs(string message, NotificationType type) : EventArgs
{
	public string Message { get; } = message;
	public NotificationType NotificationType { get; } = type;
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);
