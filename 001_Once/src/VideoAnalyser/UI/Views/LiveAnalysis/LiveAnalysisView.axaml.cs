/*
 * Turns pointer and keyboard input on the live analysis screen into view model actions. A press on
 * the video player is hit-tested against each recording panel's buttons and the matching command
 * is posted to the UI thread; a press elsewhere on a panel starts a drag that moves all panels
 * together through a shared group offset, clamped to the player's bounds until release.
 * SetupHotkeys builds the key bindings from two configurable settings plus fixed playback, speed
 * and per-action keys, and rebuilds them when the player handle changes. Other members connect
 * action template panels to the recording and edit dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NLog;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Configurations;
using Once.VideoAnalyser.UI.Views.Settings;
using Avalonia.Controls.Primitives;
using MediaColor = Avalonia.Media.Color;
using MediaPoint = Avalonia.Point;
using Once.VideoAnalyser.Localization;
using Color = Avalonia.Media.Color;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Key = Avalonia.Input.Key;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using Thickness = Avalonia.Thickness;
using Button = Avalonia.Controls.Button;
using PointerPressedEventArgs = Avalonia.Input.PointerPressedEventArgs;
using PointerReleasedEventArgs = Avalonia.Input.PointerReleasedEventArgs;
using PixelPoint = Avalonia.PixelPoint;
using StackPanel = Avalonia.Controls.StackPanel;
using Avalonia.Controls.Shapes;
using System.ComponentModel.Design;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

public partial class LiveAnalysisView : UserControl
{
    /// <summary>
    /// Handles click on recording panel close buttons (checkmark/X) and group dragging.
    /// </summary>
    private void VideoPlayerControl_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Nothing is hit-tested without a LiveAnalysisViewModel, so presses before the DataContext
        // is set are ignored.
        var vm = this.DataContext as LiveAnalysisViewModel;
        if (vm == null) return;

        // Coordinates are taken relative to the video player control, the same space the button
        // rectangles and panel layout below are expressed in.
        var point = e.GetCurrentPoint(VM?.VideoPlayerControl);
        var clickX = point.Position.X;
        var clickY = point.Position.Y;
        double x = clickX, y= clickY;
        // A snapshot array is iterated, so the posted commands can add or remove recording panels
        // without disturbing this loop.
        var panels = vm.NowRecordingActions.ToArray();
        for (int i = 0; i < panels.Length; i++)
        {
            // Each rectangle tuple is read as left, top, right, bottom, and the tests use strict
            // inequalities, so a click exactly on an edge misses. Buttons are tested in order and
            // the first hit returns, so overlapping rectangles resolve to the earlier button.
            var vamv = panels[i];

            // Check good button click
            if (vamv.GoodRect.Item1 < x && x < vamv.GoodRect.Item3 &&
                vamv.GoodRect.Item2 < y && y < vamv.GoodRect.Item4)
            {
                // The command runs later through the dispatcher rather than inside the pointer
                // event, and the early return keeps the drag code below from also starting.
                Dispatcher.UIThread.Post(() => { vm.VideoActionToggleIsGoodCommand.Execute(vamv); });
                return;
            }
            
            // Check bad button click
            if (vamv.BadRect.Item1 < x && x < vamv.BadRect.Item3 &&
                vamv.BadRect.Item2 < y && y < vamv.BadRect.Item4)
            {
                Dispatcher.UIThread.Post(() => { vm.VideoActionToggleIsBadCommand.Execute(vamv); });
                return;
            }
            
            // Check favorite button click
            if (vamv.FavoriteRect.Item1 < x && x < vamv.FavoriteRect.Item3 &&
                vamv.FavoriteRect.Item2 < y && y < vamv.FavoriteRect.Item4)
            {
                Dispatcher.UIThread.Post(() => { vm.VideoActionToggleIsFavoriteCommand.Execute(vamv); });
                return;
            }
            
            
            // Check settings button click
            if (vamv.SettingsRect.Item1 < x && x < vamv.SettingsRect.Item3 &&
                vamv.SettingsRect.Item2 < y && y < vamv.SettingsRect.Item4)
            {
                Dispatcher.UIThread.Post(() => { vm.LaunchEditTaggedActionDialog(vamv,false, null, null); });
                return;
            }
            
            // Check accept (checkmark) button click
            if (vamv.AcceptRect.Item1 < x && x < vamv.AcceptRect.Item3 &&
                vamv.AcceptRect.Item2 < y && y < vamv.AcceptRect.Item4)
            {
                // Accept and checkmark both stop the recording without opening the edit dialog, so
                // either rectangle gives the same result.
                Dispatcher.UIThread.Post(() => { vm.StopActionRecording(vamv, openEditTaggedActionDialog: false); });
                return;
            }

            // Check checkmark (save) button click
            if (vamv.CheckmarkRect.Item1 < x && x < vamv.CheckmarkRect.Item3 &&
                vamv.CheckmarkRect.Item2 < y && y < vamv.CheckmarkRect.Item4)
            {
                Dispatcher.UIThread.Post(() => { vm.StopActionRecording(vamv, openEditTaggedActionDialog: false); });
                return;
            }

            // Check X (delete) button click
            if (vamv.DeleteRect.Item1 < x && x < vamv.DeleteRect.Item3 &&
                vamv.DeleteRect.Item2 < y && y < vamv.DeleteRect.Item4)
            {
                // Delete discards the recording rather than stopping it: the matching template in
                // ActionList loses its recording and selected state, the panel is removed, and
                // IsActionRecordingInProgress is raised explicitly so bindings notice the change
                // in the collection.
                Dispatcher.UIThread.Post(() =>
                {
                    // Reset IsRecording on the original ActionTemplateViewModel
                    var at = vm.ActionList.FirstOrDefault(a => a.Action == vamv.Action);
                    if (at != null)
                    {
                        at.IsRecording = false;
                        at.IsSelected = false;
                    }
                    vm.NowRecordingActions.Remove(vamv);
                    vm.SetOnPropertyChangedForExternal(nameof(vm.IsActionRecordingInProgress));
                    vm.ResetActionTemplate(vamv);
                });
                return;
            }

            // Check if click is on the panel itself (for group dragging)
            float groupDragOffsetX = _recordingPanelsGroupOffsetX;
            float groupDragOffsetY = _recordingPanelsGroupOffsetY;
            float px = 40 + groupDragOffsetX;
            float py = (float)( 35 + (i * RecordingPanelPitch) + groupDragOffsetY);
            float pw = 350;
            float ph = 36;

            if (clickX >= px && clickX <= px + pw && clickY >= py && clickY <= py + ph)
            {
                // Only the pointer anchor is stored; the offset itself changes in PointerMoved,
                // one event's delta at a time.
                _isDraggingGroup = true;
                _dragStartPointerX = clickX;
                _dragStartPointerY = clickY;
                return;
            }
        }
    }

    private void VideoPlayerControl_PointerMoved(object? sender, PointerEventArgs e)
    {
        var vm = DataContext as LiveAnalysisViewModel;
        if (vm == null) return;
        var point = e.GetCurrentPoint(vm.VideoPlayerControl);
        var clientPointX = point.Position.X;
        var clientPointY = point.Position.Y;
        // The last pointer position is stored on every move, whether or not a drag is in progress.
        lastPointerLocation = (clientPointX, clientPointY);

        if (!_isDraggingGroup)
            return;

        // The delta is measured from the previous move event, not the press, because the anchor is
        // reset at the end of each call; once the group hits an edge, moving back starts moving it
        // again at once.
        var deltaX = (float)(clientPointX - _dragStartPointerX);
        var deltaY = (float)(clientPointY - _dragStartPointerY);

        _recordingPanelsGroupOffsetX += deltaX;
        _recordingPanelsGroupOffsetY += deltaY;
        // At least one panel height is assumed, so an empty list still gives a 36-pixel group to
        // clamp.
        int count = Math.Max(1, vm.NowRecordingActions.Count);
        float groupHeight = 36f + (count - 1) * RecordingPanelPitch;
        // These minimums pair with the 40 and 35 base position used in PointerPressed: 40 - 36 and
        // 35 - 31 both leave a 4-pixel margin on the left and top.
        float minX = -36; 
        float minY = -31; 
        
        // The maximums keep the whole group 4 pixels inside the right and bottom edges. For a
        // 1000-pixel-wide player, maxX = 1000 - 350 - 4 - 40 = 606, so the panel's left edge stops
        // at 646 and its right edge at 996.
        float maxX = (float)(vm.VideoPlayerControl.Bounds.Width - 350 - 4) - 40;
        float maxY = (float)(vm.VideoPlayerControl.Bounds.Height - groupHeight - 4) - 35;

        // Max is applied after Min, so when the player is too small for the group (maxX below
        // minX), the offset settles on the minimum and the panels stay pinned to the top-left
        // margin.
        _recordingPanelsGroupOffsetX = Math.Max(minX, Math.Min(_recordingPanelsGroupOffsetX, maxX));
        _recordingPanelsGroupOffsetY = Math.Max(minY, Math.Min(_recordingPanelsGroupOffsetY, maxY));

        _dragStartPointerX = clientPointX;
        _dragStartPointerY = clientPointY;

        // The panels are drawn by the video player control, so it must be asked to repaint to show
        // the new offset.
        vm.RefreshVideoPlayerControl?.Invoke();
    }

    private void VideoPlayerControl_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // Release ends any drag unconditionally; the stored offset stays, so the panels keep their
        // position for later draws.
        _isDraggingGroup = false;
    }

    // A Shift press reports the Shift modifier with it on Windows, but none under X11.
    private static readonly KeyModifiers ShiftPressModifiers = OperatingSystem.IsLinux() ? KeyModifiers.None : KeyModifiers.Shift;

    private static List<KeyBinding> GetSettingsKeyBindings(LiveAnalysisViewModel vm)
	{
		// An empty list tells SetupHotkeys to use its default Shift and Space bindings, so it is
		// returned both for a null view model and when the settings are incomplete.
		List<KeyBinding> result = new List<KeyBinding>();
		if (vm == null)
		{
			return result;
		}
		string playToggleText = AppSettings.Get("VideoPlayerTogglePlayCommand_Tag");
		string tagPopupText = AppSettings.Get("ShowTagActionPopupCommand_Tag");
		KeyBindingConfiguration tagPopupBinding = KeyBindingConfiguration.CreateKeyBindingFromText("ShowTagActionPopupCommand_Tag", tagPopupText);
		KeyBindingConfiguration playToggleBinding = KeyBindingConfiguration.CreateKeyBindingFromText("VideoPlayerTogglePlayCommand_Tag", playToggleText);
		KeyBindingConfiguration[] bindings = new KeyBindingConfiguration[2] { tagPopupBinding, playToggleBinding };
		// Both configured bindings must parse to a real key; if either is missing, neither is
		// used, rather than mixing one configured key with one default.
		if (bindings.Any((KeyBindingConfiguration x) => x?.KeyGesture == null || x.KeyGesture.Key == Key.None))
		{
			return result;
		}
		foreach (KeyBindingConfiguration binding in bindings)
		{
			if (binding?.KeyGesture == null || binding.KeyGesture.Key == Key.None)
			{
				continue;
			}
			// A binding whose CommandName matches neither case adds nothing.
			switch (binding.CommandName)
			{
			case "ShowTagActionPopupCommand":
				// A configured LeftShift binding is bound on both Shift keys, with the modifier that
				// pressing Shift reports (see ShiftPressModifiers).
				if (binding.KeyGesture.Key == Key.LeftShift)
				{
					result.Add(new KeyBinding
					{
						Command = vm.OpenTaggingPanelAsDialogCommand,
						Gesture = new KeyGesture(Key.LeftShift, ShiftPressModifiers)
					});
					result.Add(new KeyBinding
					{
						Command = vm.OpenTaggingPanelAsDialogCommand,
						Gesture = new KeyGesture(Key.RightShift, ShiftPressModifiers)
					});
					break;
				}
				result.Add(new KeyBinding
				{
					Command = vm.OpenTaggingPanelAsDialogCommand,
					Gesture = binding.KeyGesture
				});
				break;
			case "VideoPlayerTogglePlayCommand":
				// The play toggle is added only when playback can pause. With CanPause false the
				// list still holds the tagging binding, so SetupHotkeys treats the settings as
				// present and adds no Space key either.
				if (vm.CanPause)
				{
					if (binding.KeyGesture.Key == Key.LeftShift)
					{
						result.Add(new KeyBinding
						{
							Command = vm.VideoPlayerTogglePlayCommand,
							Gesture = new KeyGesture(Key.LeftShift, ShiftPressModifiers)
						});
						result.Add(new KeyBinding
						{
							Command = vm.VideoPlayerTogglePlayCommand,
							Gesture = new KeyGesture(Key.RightShift, ShiftPressModifiers)
						});
						break;
					}
					result.Add(new KeyBinding
					{
						Command = vm.VideoPlayerTogglePlayCommand,
						Gesture = binding.KeyGesture
					});
				}
				break;
			}
		}
		return result;
	}

    public static Action<ActionTemplateMiniPanelControl> CreateEditTemplateCallback(LiveAnalysisViewModel vm, Action? onPostSaveOrDelete = null)
    {
        return panel =>
        {
            // The allowed hotkeys are the single uppercase letters "A" to "Z"; the Contains check
            // is case-sensitive, so "a" is rejected.
            var allowedHotKeys = Enumerable.Range('A', 26).Select(x => ((char)x).ToString()).ToList();
            // The full panel gets three callbacks in order: save, delete, and a hotkey check that
            // clears an invalid hotkey and shows a message.
            var panelControl = new ActionTemplateFullPanelControl(panel.Item,
                () =>
                {
                    // Saving closes the dialog first, then persists the configuration and runs the
                    // caller's refresh hook.
                    VideoAnalyserApplication.DialogService.CloseDialog(null);
                    vm.ConfigurationViewModel.SaveChanges();
                    onPostSaveOrDelete?.Invoke();
                },
                () =>
                {
                    VideoAnalyserApplication.DialogService.CloseDialog(null);
                    // A modifier with no key would leave a half-set hotkey on the removed action,
                    // so it is cleared before removal.
                    if (string.IsNullOrEmpty(panel.Item.RecordingHotkey) &&
                        panel.Item.RecordingHotKeyModifier != KeyModifiers.None)
                        panel.Item.RecordingHotKeyModifier = KeyModifiers.None;

                    vm.ConfigurationViewModel.RemoveAction(panel.Item);
                    vm.ConfigurationViewModel.SaveChanges();
                    onPostSaveOrDelete?.Invoke();
                },
                () =>
                {
                    var confvm = vm.ConfigurationViewModel;
                    if (confvm == null)
                    {
                        // Without a configuration there is nothing to check duplicates against, so
                        // the hotkey is cleared instead of being kept unchecked.
                        panel.Item.RecordingHotkey = string.Empty;
                        return;
                    }
                    
                    if (string.IsNullOrEmpty(panel.Item.RecordingHotkey))
                    {
                        if (panel.Item.RecordingHotKeyModifier != KeyModifiers.None)
                            panel.Item.RecordingHotKeyModifier = KeyModifiers.None;
                        return;
                    }

                    // Anything other than one allowed letter, such as "F1" or "1", is cleared and
                    // reported as not allowed.
                    if (panel.Item.RecordingHotkey.Length > 1 ||
                             !allowedHotKeys.Contains(panel.Item.RecordingHotkey))
                    {
                        panel.Item.RecordingHotkey = string.Empty;
                        VideoAnalyserApplication.DialogService.ShowOkMessageBox("",
                            Labels.GetLabel("ActionTemplate_EditAction_Hotkey_NotAllowed"));
                        return;
                    }

                    // A duplicate must match both key and modifier in any of the three action
                    // lists, and the edited action itself is excluded. "Q" with Control on one
                    // action and plain "Q" on another are both accepted.
                    if (confvm.ActionsAttack.Where(a => panel.Item != a 
                                && a.RecordingHotkey == panel.Item.RecordingHotkey 
                                && a.RecordingHotKeyModifier == panel.Item.RecordingHotKeyModifier).Any()
                         || confvm.ActionsDefend.Where(a=> panel.Item != a 
                                && a.RecordingHotkey == panel.Item.RecordingHotkey 
                                && a.RecordingHotKeyModifier == panel.Item.RecordingHotKeyModifier).Any()
                         || confvm.ActionsOther.Where(a=> panel.Item != a 
                                && a.RecordingHotkey == panel.Item.RecordingHotkey
                                && a.RecordingHotKeyModifier == panel.Item.RecordingHotKeyModifier).Any()
                        )
                    {
                        panel.Item.RecordingHotkey = string.Empty;
                        VideoAnalyserApplication.DialogService.ShowOkMessageBox("",
                            Labels.GetLabel("ActionTemplate_EditAction_Hotkey_AlreadyInUse"));
                        return;
                    }
                }, false);

            VideoAnalyserApplication.DialogService.ShowDialog(panelControl);
        };
    }
    
    private void OnActionWithDialogClicked(ActionTemplateViewModel avm, Control? sourceControl)
    {
        // Capture the track window before anything that might close it
        var session = _taggingDialogSession;
        // The track window is passed on only when the click came from a control hosted in the
        // tagging window; clicks from elsewhere pass null.
        var trackWindowForCallback = TaggingWindow != null
            && sourceControl != null
            && TopLevel.GetTopLevel(sourceControl) == TaggingWindow
                ? TaggingWindow
                : null;

        // Callback run when the edit dialog closes (OK): re-enable the hotkeys, focus this
        // view and resume playback if the video was playing.
        Action? onCloseOkCallback = null;
        if (session != null)
        {
            // SuppressRestore is set before closing the tagging dialog, and the playing state is
            // read from the session here, before the dialog closes.
            session.SuppressRestore = true;
            VideoAnalyserApplication.DialogService.CloseDialog(null);

            bool wasPlaying = session.WasPlaying;
            onCloseOkCallback = () =>
            {
                VM.EnableHotkeys();
                this.Focus();
                if (wasPlaying) VM.VideoPlayerPlay();
            };
        }

        // If the action is already recording, edit the running one in place instead of
        // starting a new recording.
        var runningChild = VM.NowRecordingActions.FirstOrDefault(a => a.Action.Id == avm.Action.Id);
        // Matching is by action id, so a second click on a template already in NowRecordingActions
        // edits that panel and never adds a duplicate recording.
        if (runningChild != null)
        {
            VM.LaunchEditTaggedActionDialog(runningChild, false, onCloseOkCallback, trackWindowForCallback);
            return;
        }

        avm.IsSelected = true;
        VM.AddAction(avm);

        // Actions recorded from tagging are still running and are found among the recording
        // panels; any other type is taken to have produced the last entry in TaggedVideoActions.
        // The second argument to LaunchEditTaggedActionDialog is true only for that second case.
        VideoActionViewModel vamv = avm.RecordingType == ActionRecordingType.FromTagging
            ? VM.NowRecordingActions.FirstOrDefault(a => a.Action.Id == avm.Action.Id)
            : VM.TaggedVideoActions.LastOrDefault();
        if (vamv != null)
        {
            // Pass onCloseOk to the edit dialog so the tagging panel is restored
            // after the edit dialog closes (same as "+" button flow).
            VM.LaunchEditTaggedActionDialog(vamv, avm.RecordingType != ActionRecordingType.FromTagging, onCloseOkCallback, trackWindowForCallback);
            return;
        }

        // When no tagged action is found, no edit dialog will run the callback, so it is run
        // directly to re-enable hotkeys, refocus this view and resume playback.
        if (onCloseOkCallback != null)
        {
            onCloseOkCallback();
        }
    }

    private Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl> CreateActionTemplateFactory(LiveAnalysisViewModel vm)
    {
        return (ActionTemplateViewModel item) =>
        {
            // The variable is declared before construction so the dialog callback can pass the
            // panel itself as the source control; it is read at click time, after assignment.
            ActionTemplateMiniPanelControl panel = null;
            panel = new ActionTemplateMiniPanelControl(item,
                 avm =>
                 {
                     avm.IsSelected = true;
                     vm.AddAction(avm);
                 },
                 avm =>
                 {
                     OnActionWithDialogClicked(avm, panel);
                 },
                toggleIsGoodCommand: vm.VideoActionToggleIsGoodCommand,
                toggleIsBadCommand: vm.VideoActionToggleIsBadCommand,
                toggleIsFavoriteCommand: vm.VideoActionToggleIsFavoriteCommand,
                onEditTemplate: CreateEditTemplateCallback(vm, () =>
                {
                    // After a template is saved or deleted, the view model and the tagging window
                    // are both refreshed so they show the changed template list.
                    vm.Refresh();
                    vm.RefreshTaggingWindow?.Invoke();
                })
            );
            return panel;
        };
    }

    private void RefreshHotKeys()
    {
        // Clearing first is needed because SetupHotkeys only adds bindings; calling it twice would
        // leave duplicate gestures.
        this.KeyBindings?.Clear();
        this.EnableHotkeys();
    }

    private void EnableHotkeys()
    {
        var vm = DataContext as LiveAnalysisViewModel;
        // A null DataContext makes SetupHotkeys return at once, so after RefreshHotKeys the view
        // then has no bindings at all.
        SetupHotkeys(this, vm);
    }

    /// <summary>
    /// The target is either this view or the tagging window, so the same key map works in both.
    /// </summary>
    internal static void SetupHotkeys(InputElement target, LiveAnalysisViewModel viewModel)
    {
        if (viewModel == null || viewModel.ActionList == null)
        {
            return;
        }
        // Every hotkey command is wrapped so that it stays silent while a text box has the focus.
        System.Windows.Input.ICommand CreateCommand(System.Windows.Input.ICommand command) => new SuppressWhenTypingCommand(command, target);
        // Configured bindings replace only the tagging-panel and play-toggle keys; the keys below
        // are added either way.
        List<KeyBinding> settingsKeyBindings = GetSettingsKeyBindings(viewModel);
        bool hasSettingsBindings = settingsKeyBindings.Count > 0;
        if (hasSettingsBindings)
        {
            foreach (KeyBinding setting in settingsKeyBindings)
            {
                setting.Command = CreateCommand(setting.Command);
                target.KeyBindings.Add(setting);
            }
        }
        else
        {
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.OpenTaggingPanelAsDialogCommand),
                Gesture = new KeyGesture(Key.LeftShift, ShiftPressModifiers)
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.OpenTaggingPanelAsDialogCommand),
                Gesture = new KeyGesture(Key.RightShift, ShiftPressModifiers)
            });
        }
        target.KeyBindings.Add(new KeyBinding
        {
            Command = CreateCommand(viewModel.StopAllActionRecording),
            Gesture = new KeyGesture(Key.Enter, KeyModifiers.None)
        });
        target.KeyBindings.Add(new KeyBinding
        {
            Command = CreateCommand(viewModel.DeleteLastTaggedVideoActionCommand),
            Gesture = new KeyGesture(Key.Back, KeyModifiers.None)
        });
        target.KeyBindings.Add(new KeyBinding
        {
            Command = CreateCommand(viewModel.EscapeKeyCommand),
            Gesture = new KeyGesture(Key.Escape, KeyModifiers.None)
        });
        if (viewModel.CanPause)
        {
            if (!hasSettingsBindings)
            {
                target.KeyBindings.Add(new KeyBinding
                {
                    Command = CreateCommand(viewModel.VideoPlayerTogglePlayCommand),
                    Gesture = new KeyGesture(Key.Space, KeyModifiers.None)
                });
            }
            // Arrow keys pass the step length as the parameter: Left and Right use 5.0, Down and
            // Up use 1.0.
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerStepBackwardCommand),
                Gesture = new KeyGesture(Key.Left, KeyModifiers.None),
                CommandParameter = 5.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerStepForwardCommand),
                Gesture = new KeyGesture(Key.Right, KeyModifiers.None),
                CommandParameter = 5.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerStepBackwardCommand),
                Gesture = new KeyGesture(Key.Down, KeyModifiers.None),
                CommandParameter = 1.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerStepForwardCommand),
                Gesture = new KeyGesture(Key.Up, KeyModifiers.None),
                CommandParameter = 1.0
            });
            // Digit keys set the speed to their own value, with D9 giving 0.33 and D0 giving 0.5;
            // D5 and D6 pass the strings "-1" and "+1" instead of a number.
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D9, KeyModifiers.None),
                CommandParameter = 0.33
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D0, KeyModifiers.None),
                CommandParameter = 0.5
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D1, KeyModifiers.None),
                CommandParameter = 1.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D2, KeyModifiers.None),
                CommandParameter = 2.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D3, KeyModifiers.None),
                CommandParameter = 3.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D4, KeyModifiers.None),
                CommandParameter = 4.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D8, KeyModifiers.None),
                CommandParameter = 8.0
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D5, KeyModifiers.None),
                CommandParameter = "-1"
            });
            target.KeyBindings.Add(new KeyBinding
            {
                Command = CreateCommand(viewModel.VideoPlayerSetVideoSpeedCommand),
                Gesture = new KeyGesture(Key.D6, KeyModifiers.None),
                CommandParameter = "+1"
            });
        }

        // Actions without a hotkey get no binding. The stored letter is upper-cased before
        // parsing, so "q" becomes Key.Q, and the action is passed as the command parameter to
        // AddAction.
        foreach (ActionTemplateViewModel action in viewModel.ActionList)
        {
            if (string.IsNullOrEmpty(action.RecordingHotkey))
            {
                continue;
            }
            // A hotkey that does not parse as a Key throws here; the empty catch skips only that
            // action, and the remaining actions still get their bindings.
            try
            {
                target.KeyBindings.Add(new KeyBinding
                {
                    Command = CreateCommand(new RelayCommand<ActionTemplateViewModel>(template =>
                    {
                        viewModel.AddAction(template);
                    })),
                    Gesture = new KeyGesture((Key)Enum.Parse(typeof(Key), action.RecordingHotkey.ToUpper()), action.RecordingHotKeyModifier),
                    CommandParameter = action
                });
            }
            catch
            {
            }
        }
    }

    private void OpenTaggingPanelAsDialogCmd()
    {
        OpenTaggingPanelAsDialog();
    }

    private void RefreshTaggingWindowAction()
    {
        // The rebuild is queued on the UI thread, so callers that are not on it can still ask for
        // a refresh.
        Dispatcher.UIThread.Post(() =>
        {
            ConstructLabelsAndPlayersListContainer();
        });
    }

    private void OpenOrFocusTrackingPanelAction()
    {
        OpenOrFocusTaggingPanel();
    }

    private void MediaPlayer_HandleChanged(object senderr, EventArgs ee)
    {
        // Each new handle gets a freshly built key map; RefreshHotKeys clears first, so none are
        // duplicated.
        RefreshHotKeys();
    }

    private void MediaPlayer_Closed(object senderr, EventArgs ee)
    {
        // Once the player closes, every binding on this view is removed, so no hotkey acts on a
        // player that is gone; the tagging window's bindings are left untouched.
        this.KeyBindings?.Clear();
    }

    private void OnFocusIsSet_RestoreKeybindings(object senderr, EventArgs ee)
    {
        // Key bindings on this view only see key events routed through it, so focus is moved back
        // here to make them work again.
        this.Focus();
    }

    private void CloseTaggingSingletonPanel()
    {
        if (TaggingWindow != null) 
        { 
            TaggingWindow.Close();
            // The field is nulled after closing, so later checks against null see that no tagging
            // window is open.
            TaggingWindow = null;
        }
    }
    
    private void CloseMultitrackWindowRef()
    {
        if (this.MultitrackWindow != null)
        {
            this.MultitrackWindow.Close();
            this.MultitrackWindow = null;
        }
    }

    private void ReapplyTaggingPanelPlayersListVariant()
    {
        if (TaggingWindow == null)
        {
            return;
        }
        // A new control bar and panel are built from scratch, and the search box from this bar
        // replaces the stored reference, so later code works with the box now on screen.
        var controlBar = CreateTaggingControlBar(out var searchBox, out var refreshSearchBox, out var labelsButtonsItemsControlContainerBinding, null);

        TaggingWindow.Content = new TaggingPanel(
            VM.ConfigurationViewModel,
            _actionTemplateFactory,
            controlBar,
            null,
            refreshSearchBox,
            labelsButtonsItemsControlContainerBinding,
            false,
            false,
            null,
            false);
        // Bindings on the window are cleared before SetupHotkeys adds them again, keeping a single
        // set on the replaced content.
        TaggingWindow.KeyBindings.Clear();
        SetupHotkeys(TaggingWindow, VM);
        _taggingWindowSearchBox = searchBox;
    }

    /// <summary>
    /// Both handlers share a pointer event signature and only forward to UpdateSidebarSplitter.
    /// </summary>
    private void UpdateSidebarSplitterAction(object? s, PointerEventArgs e)
    {
        UpdateSidebarSplitter();
    }

    private void UpdateSidebarSplitterAction2(object? s, PointerEventArgs e)
    {
        UpdateSidebarSplitter();
    }
    
}
