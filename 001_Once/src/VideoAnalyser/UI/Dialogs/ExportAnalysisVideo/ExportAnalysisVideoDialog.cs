/*
 * Hosts the export dialog's two step views and shows the one matching the view model's ExportStep,
 * swapping it whenever the view model reports that property changed. The view sits over a
 * translucent backdrop stretched to fill its parent.
 */
using Avalonia.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

public class ExportAnalysisVideoDialog : UserControl
{
    private readonly Dictionary<ExportStep, Control> Views = new()
    {
        { ExportStep.SelectExportType, new ExportTypeView() },
        { ExportStep.SetupActionsExport, new ExportActionListView() }
    };

    public ExportAnalysisVideoDialog(ExportAnalysisVideoDialogViewModel vm)
    {
        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#33000000"));
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;

        DataContext = vm;

        void OnViewModelOnPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ExportStep")
                SwitchView(vm.ExportStep);
        }

        vm.PropertyChanged += OnViewModelOnPropertyChanged;

        SwitchView(vm.ExportStep);
    }

    void SwitchView(ExportStep step)
    {
        var v = Views[step];
        // Both step views get the dialog's view model, so they read and write the same export
        // settings.
        v.DataContext = DataContext;
        Content = v;
    }
}
