/*
 * Dialog for adjusting an action's start and end times with a range slider over a video. The times
 * arrive as getter/setter pairs and are handed unchanged to the slider, so it reads and writes the
 * caller's values directly. PopulateDialogContent builds the slider and the confirm button,
 * OnCreated starts the slider with the video path, and detaching from the visual tree ends it.
 * OnCreated dereferences the slider without a null check, so it relies on PopulateDialogContent
 * having run first.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.EditActionTime
{
    public class EditActionTimeDialog : DialogBase
    {
        /// <summary>
        /// Getter/setter pairs let the slider read and write each time without knowing where the
        /// value is stored.
        /// </summary>
        private (Func<double> Get, Action<double> Set) startTimeWrapper;
        private (Func<double> Get, Action<double> Set) endTimeWrapper;
        private Action OnDone;
        private Action<string> Log;
        private readonly string Videopath;
        private readonly Button DoneButton;
        private SimpleRangeSliderControl SimpleRangeSliderControl;
        private readonly ContentControl SliderContainer;

        public EditActionTimeDialog(string videopath, (Func<double> Get, Action<double> Set) startTimeWrapper,
            (Func<double> Get, Action<double> Set) endTimeWrapper, Action onDone, Action<string> log)
        {
            Videopath = videopath;
            this.startTimeWrapper = startTimeWrapper;
            this.endTimeWrapper = endTimeWrapper;
            OnDone = onDone;
            Log = log;
            SliderContainer = new ContentControl();
            DoneButton = new Button { Content = Once.VideoAnalyser.Localization.Labels.GetLabel("Toolbar_Label_Confirm") };
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // The slider container follows the dialog's width on every bounds change. For example,
            // a 768-wide dialog gives a container 691.2 wide, and the height stays at 64.
            if (change.Property == BoundsProperty)
            {
                SliderContainer.Width = 0.9 * Bounds.Width;
                SliderContainer.Height = 64;
            }
        }

        protected override void PopulateDialogContent(Grid contentGrid)
        {
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            
            Grid.SetRow(SliderContainer, 0);
            contentGrid.Children.Add(SliderContainer);
            
            DoneButton.Classes.Add("Once-ButtonGreen");
            Grid.SetRow(DoneButton, 1);
            contentGrid.Children.Add(DoneButton);
            // Confirming only invokes the caller's callback.
            DoneButton.Click += (_, _) => OnDone();

            // The slider is built here rather than in the constructor, so it exists only once
            // content population has run.
            SimpleRangeSliderControl = new SimpleRangeSliderControl
            {
                Log=Log,
                StartTimeWrapper=startTimeWrapper,
                EndTimeWrapper=endTimeWrapper,
                OnExit = () =>
                {
                    Log("EditActionTimeDialog.SimpleRangeSliderControl exiting");
                },
                BitmapLimitXLeft = -128,
                BitmapLimitXRight = -128,
            };
            SliderContainer.Content = SimpleRangeSliderControl;
        }

        protected override void SetDialogDimensions()
        {
            Width = 768;
        }

        protected override void OnCreated()
        {
            RemovePointerEventrsFromHeader();
            AddPointerEventsForMovingToControl(MainGrid);
            // With clipping off, content may draw outside the dialog's bounds.
            base.ClipToBounds = false;

            // This needs the slider created in PopulateDialogContent; otherwise it throws a
            // NullReferenceException.
            SimpleRangeSliderControl.Start(Videopath);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // The null-conditional covers a dialog detached before its content was ever populated.
            SimpleRangeSliderControl?.End(null!);
        }
    }
}
