/*
 * Copies a generated cloud link to the clipboard when its copy toggle button is pressed, and shows
 * the button's attached flyout for two seconds as feedback. The button is passed as the command
 * parameter, and the link is read from its data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Win32;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.Settings;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.Settings.Commands
{
    public class CopyGeneratedCloudLinkCommand : Command
    {
        private SettingsViewModel viewModel;

        public CopyGeneratedCloudLinkCommand(SettingsViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object? parameter)
        {
            return true;
        }

        public override void Execute(object? parameter)
        {
            // Only a ToggleButtonControl whose DataContext is a GeneratedCloudLinksViewModel with
            // a non-empty link gets any response. Anything else is ignored, even though CanExecute
            // is always true.
            if (parameter == null || !(parameter is ToggleButtonControl)) return;
            var copyBtn = parameter as ToggleButtonControl;
            if (copyBtn != null)
            {
                var dc = copyBtn.DataContext;
                GeneratedCloudLinksViewModel cl = dc as GeneratedCloudLinksViewModel;
                if (cl != null && !string.IsNullOrEmpty(cl.GeneratedLink))
                {
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        copyBtn.IsChecked = true;

                        FlyoutBase.ShowAttachedFlyout(copyBtn);

                        var clipboard = TopLevel.GetTopLevel(copyBtn)?.Clipboard;
                        if (clipboard != null)
                        {
                            // After the copy completes, the flyout stays up and the button stays
                            // checked for 2000 ms, and then both are reset.
                            await clipboard.SetTextAsync(cl.GeneratedLink);
                            await Task.Delay(2000);
                            FlyoutBase.GetAttachedFlyout(copyBtn).Hide();
                            copyBtn.IsChecked = false;
                        }
                    });
                }
            }
        }
    }
}
