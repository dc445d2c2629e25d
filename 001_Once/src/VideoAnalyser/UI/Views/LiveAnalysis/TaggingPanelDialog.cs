/*
 * Shows a TaggingPanel inside a dialog whose header has a pop-out button and a close button. The
 * constructor stores the view model, factory and callbacks, and PopulateDialogContent passes them
 * on to the TaggingPanel it creates. Detaching runs through one callback, which fires either when
 * the pop-out button is pressed or when a drag-detach is requested. The dialog keeps a fixed
 * header row and bounded resize limits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.Views.Configurations;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{

    /// <summary>
    /// The dialog's title comes from a localized label, which is passed to the DialogBase
    /// constructor.
    /// </summary>
    public class TaggingPanelDialog : DialogBase
    {
        private readonly Once.VideoAnalyser.UI.Views.Configurations.ConfigurationViewModel _config;
        /// <summary>
        /// Forwarded to TaggingPanel, which uses it to build a mini panel control for each
        /// ActionTemplateViewModel.
        /// </summary>
        private readonly Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl> _actionTemplateFactory;
        private readonly Grid _controlBarGrid;
        private readonly Action _onDetached;
        /// <summary>
        /// Invoked from both the pop-out button and OnDragDetachRequested, so one callback handles
        /// both ways of detaching; when it is null, both do nothing.
        /// </summary>
        private readonly Action _detachWindow;
        private readonly Func<string>? _pullNewName;
        private readonly BindingBase? _addButtonOpacityBinding;

        public TaggingPanelDialog(Once.VideoAnalyser.UI.Views.Configurations.ConfigurationViewModel config,
            Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl> actionTemplateFactory,
            Grid? controlBarGrid = null,
            Action? onDetached = null,
            Action? detachRequested = null,
            Func<string>? getNewActionName = null,
            BindingBase? addActionButtonOpacityBinding = null)
            : base(Once.VideoAnalyser.Localization.Labels.GetLabel("AnalyseWindow_Label_TaggingPanel"))
        {
            _config = config;
            _actionTemplateFactory = actionTemplateFactory;
            // Stored only to be passed to the TaggingPanel created in PopulateDialogContent.
            _controlBarGrid = controlBarGrid;
            _onDetached = onDetached;
            _detachWindow = detachRequested;
            _pullNewName = getNewActionName;
            _addButtonOpacityBinding = addActionButtonOpacityBinding;
        }

        protected override void PopulateHeaderContent(Grid headerContentGrid)
        {
            base.PopulateHeaderContent(headerContentGrid);

            // Three columns: the pop-out button goes in column 0, the title stretches in the star
            // column 1, and the close button goes in column 2.
            headerContentGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            foreach (var child in headerContentGrid.Children)
            {
                // Every TextBlock the base header added is moved into column 1, so the title
                // cannot overlap the buttons at either side.
                if (child is TextBlock titleBlock)
                {
                    // Set the title to not extend to the button
                    titleBlock[Grid.ColumnProperty] = 1;
                }
            }

            // Add "open as window" button
            var popOutIcon = new ImageControl
            {
                Source = "WindowPopup|OnceColor-GreyLight",
                Width     = 14,
                Height    = 14,
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            // A Border acts as the button; its pointer handlers give the hover and click
            // behaviour, and the icon switches between the white and grey-light resource brushes
            // as the pointer enters and leaves.
            var popOutButton = new Border
            {
                Background      = Brushes.Transparent,
                Width           = 24,
                Height          = 24,
                Cursor          = new Cursor(StandardCursorType.Hand),
                Margin          = new Thickness(0, 0, 8, 0),
                BorderBrush     = Avalonia.Application.Current?.FindResource("OnceColor-GreyInputBackground") as SolidColorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(5),
                Child           = popOutIcon,
                [Avalonia.Controls.ToolTip.TipProperty] = Once.VideoAnalyser.Localization.Labels.GetLabel("TaggingPanel_OpenAsWindow"),
            };

            popOutButton.PointerEntered += (_, _) => popOutIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
            popOutButton.PointerExited  += (_, _) => popOutIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            // The pointer press goes straight to the detach callback, using the null-conditional
            // call in case no callback was supplied.
            popOutButton.PointerPressed += (_, _) => _detachWindow?.Invoke();

            AddControlToHeaderContent(popOutButton, 0);

            // Set close button handler
            AddCloseButtonToHeaderContent(() => VideoAnalyserApplication.DialogService.CloseDialog(), 2);
        }

        protected override void OnCreated()
        {
            base.OnCreated();

            // The header row is fixed at 48 pixels, and the content row takes the rest of the
            // height.
            this.MainGrid.RowDefinitions = new RowDefinitions("48,*");
        }

        protected override void PopulateDialogContent(Grid? contentGrid)
        {
            // With no content grid, the dialog stays empty and no TaggingPanel is created.
            if (contentGrid == null) return;

            contentGrid.RowDefinitions = new RowDefinitions("*");
            // Every stored dependency is forwarded except _detachWindow, which this dialog handles
            // itself through the header button and drag-detach.
            contentGrid.Children.Add(new TaggingPanel(_config, _actionTemplateFactory, _controlBarGrid, _onDetached, _pullNewName, _addButtonOpacityBinding));
        }

        protected override void OnDragDetachRequested()
        {
            base.OnDragDetachRequested();
            // The base handling runs first, then the same callback the pop-out button uses.
            _detachWindow?.Invoke();
        }

        protected override void SetDialogDimensions()
        {
            // The dialog opens at 916 by 512. Because MaxHeight is also 512, it can only shrink
            // vertically (down to 256), while its width can vary from 512 to 1024.
            this.Width     = 916;
            this.Height    = 512;
            this.MinWidth  = 512;
            this.MaxWidth  = 1024;
            this.MinHeight = 256;
            this.MaxHeight = 512;
        }
    }
}
