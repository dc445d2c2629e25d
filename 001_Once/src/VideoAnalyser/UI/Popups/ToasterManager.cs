using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;

namespace Once.VideoAnalyser.UI.Popups;

/// <summary>
/// Short notifications ("toasts") over the main window. Instance is null while the application has
/// no main window.
/// </summary>
public sealed class ToasterManager
{
	private static ToasterManager? instance;
	private readonly WindowNotificationManager manager;

	private ToasterManager(Window window)
	{
		manager = new WindowNotificationManager(window)
		{
			Position = NotificationPosition.TopCenter,
			MaxItems = 3,
		};
	}

	public static ToasterManager? Instance
	{
		get
		{
			var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
			if (window is null)
			{
				return null;
			}
			return instance ??= new ToasterManager(window);
		}
	}

	/// <summary>
	/// Shows message, offset from the window's top edge by topMargin, for the given seconds, or
	/// until the user closes it when persistent.
	/// </summary>
	public void ShowNotification(NotificationType type, string message, double seconds, double topMargin, bool persistent)
	{
		manager.Margin = new Thickness(0, topMargin, 0, 0);
		manager.Show(new Notification(null, message, type, persistent ? TimeSpan.Zero : TimeSpan.FromSeconds(seconds)));
	}
}
