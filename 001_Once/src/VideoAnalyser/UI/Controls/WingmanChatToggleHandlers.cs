using Avalonia;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.Views.Settings;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Keeps the settings page's "show Wingman chat" toggle in step with the setting while the toggle
/// is shown: the chat bubble can hide itself for good (it writes the setting), and the toggle then
/// has to show the new value.
/// </summary>
public sealed class WingmanChatToggleHandlers
{
	public SettingsViewModel? settings;

	public void OnToggleAttached(object? sender, VisualTreeAttachmentEventArgs e)
	{
		AppSettings.Changed -= OnAppSettingChanged;
		AppSettings.Changed += OnAppSettingChanged;
		settings?.RefreshWingmanChatShown();
	}

	public void OnToggleDetached(object? sender, VisualTreeAttachmentEventArgs e)
	{
		AppSettings.Changed -= OnAppSettingChanged;
	}

	private void OnAppSettingChanged(string key)
	{
		if (key != "WingmanChat.Shown" || settings is null)
		{
			return;
		}
		if (Dispatcher.UIThread.CheckAccess())
		{
			settings.RefreshWingmanChatShown();
		}
		else
		{
			Dispatcher.UIThread.Post(settings.RefreshWingmanChatShown);
		}
	}
}
