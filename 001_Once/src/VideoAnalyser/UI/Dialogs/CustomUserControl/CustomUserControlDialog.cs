/*
 * Shows a caller-supplied control inside a dialog. The content override places that control in the
 * content grid, and the header override adds a close button that runs the caller's close action.
 * The width is fixed at 700 and the height is capped at 900.
 */
using System;
using Once.VideoAnalyser.UI.Common;

using Avalonia.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.CustomUserControl
{
    public class CustomUserControlDialog : DialogBase
    {
        private Control contentUserControl;
        private Action closeAction;

        public CustomUserControlDialog(Control userControl, string title,Action onCloseAction)
            : base(title)
        {
            contentUserControl = userControl;
            closeAction = onCloseAction;
        }


        protected override void PopulateHeaderContent(Grid headerContentGrid)
        {
            base.PopulateHeaderContent(headerContentGrid);
            AddCloseButtonToHeaderContent(closeAction,1);
        }

        protected override void PopulateDialogContent(Grid contentGrid)
        {
            // The control is added without a row or column, so it sits in the grid's first cell.
            contentGrid.Children.Add(contentUserControl);
        }

        protected override void SetDialogDimensions()
        {
            Width=700;
            MaxHeight = 900;
        }
    }
}
