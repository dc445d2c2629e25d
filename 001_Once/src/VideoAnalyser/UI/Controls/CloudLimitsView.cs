/*
 * A view model fetches cloud storage limits for "clip" assets and turns them into display strings
 * and limit flags. Until a load succeeds, it shows "-" or a default value. A grid view arranges
 * four label and value text blocks in two rows and two columns, each bound to that view model. The
 * storage and upload values turn red once their limit is reached. Load must complete before any
 * real values appear; afterwards it signals change for every property on the UI thread.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Avalonia.Threading;
using Nornevia.CloudStorage;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Controls;

public class CloudLimitsViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null until Load succeeds; every property below falls back when it is null.
    /// </summary>
    private CloudLimits? limits;


    /// <summary>
    /// Unloaded limits report long.MaxValue, so a file-size comparison against this value cannot
    /// fail before limits arrive.
    /// </summary>
    public long MaxFileBytes => limits?.MaxFileBytes ?? long.MaxValue;
    public string MaximumFileSize => limits is null ? "-" : FormatBytes(limits.MaxFileBytes);
    public string TotalCloudStorage => limits is null ? "-" : $"{FormatBytes(limits.UsedBytes)} / {FormatBytes(limits.MonthlyUploadBytes)}";
    public string UploadsLast24Hours => limits is null ? "-" : $"{limits.AssetsToday} / {limits.AssetsPerDay}";
    public string RetentionDaysText => limits?.RetentionDays.ToString() ?? "-";
    public int RetentionDays => limits?.RetentionDays ?? 14;
    /// <summary>
    /// Used bytes equal to the monthly allowance already count as full, for example 10 GB used of
    /// 10 GB.
    /// </summary>
    public bool IsStorageFull => limits is not null && limits.UsedBytes >= limits.MonthlyUploadBytes;
    public bool IsUploadCountReached => limits is not null && limits.AssetsToday >= limits.AssetsPerDay;

    public async Task Load()
    {
        try
        {
            // If the request fails, the earlier limits are kept and no change notification is
            // raised.
            limits = await VideoAnalyserApplication.UserBaseManager.CreateCloudClient().Limits("clip");
        }
        catch (Exception)
        {
            return;
        }
        
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A null property name tells bindings that all properties changed, so every bound
            // value is re-read at once.
            OnPropertyChanged(null);
        });
    }

    /// <summary>
    /// Values below 1 GiB are shown in MB, others in GB, with at most one decimal and a dot
    /// separator: 1,572,864 bytes gives "1.5 MB", and 2,147,483,648 gives "2 GB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        const long gigabyte = 1024L * 1024L * 1024L;
        return bytes < gigabyte
            ? (bytes / (1024d * 1024d)).ToString("0.#", CultureInfo.InvariantCulture) + " MB"
            : (bytes / (double)gigabyte).ToString("0.#", CultureInfo.InvariantCulture) + " GB";
    }
}

public class CloudLimitsView : Grid
{
    public CloudLimitsView(CloudLimitsViewModel vm)
    {
        ColumnDefinitions = new ColumnDefinitions("*,*");
        RowDefinitions = new RowDefinitions("Auto,Auto");

        var white = Brushes.White;
        // Orange is null if the resource is absent.
        var orange = Application.Current?.FindResource("OnceColor-Orange") as IBrush;

        Add(vm, 0, 0, "SettingsView_MaximumFileSize", nameof(vm.MaximumFileSize), white);
        // Passing a reached flag makes the value turn red when that flag is true.
        Add(vm, 0, 1, "SettingsView_TotalCloudStorage", nameof(vm.TotalCloudStorage), white, nameof(vm.IsStorageFull), null!);
        Add(vm, 1, 0, "SettingsView_LinkExpiration", nameof(vm.RetentionDaysText), orange, suffix: "SettingsView_LinkExpiration_Days");
        Add(vm, 1, 1, "SettingsView_UploadsLast24Hours", nameof(vm.UploadsLast24Hours), white, nameof(vm.IsUploadCountReached), null!);
    }

    /// <summary>
    /// Places one wrapped text block at row and column, made of the localized label, the value
    /// bound to the view model property named by value, and an optional localized suffix in the
    /// value color.
    /// </summary>
    private void Add(CloudLimitsViewModel vm, int row, int column, string label, string value, IBrush? color, string? reached = null, string? suffix = null)
    {
        var red = Application.Current?.FindResource("OnceColor-Red") as IBrush;
        var valueRun = new Run
        {
            [!Run.TextProperty] = new Binding(value) { Source = vm },
            Foreground = color!,
        };

        if (reached != null)
        {
            // This binding replaces the fixed Foreground set above and chooses red or the base
            // color from the view model flag.
            valueRun[!Run.ForegroundProperty] = new Binding(reached)
            {
                Source = vm,
                Converter = new FuncValueConverter<bool, IBrush>(isReached => isReached ? red! : color!),
            };
        }

        var text = new TextBlock
        {
            [Grid.RowProperty] = row,
            [Grid.ColumnProperty] = column,
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Margin = new Thickness(0, 0, 5, row == 0 ? 15 : 0),
            TextWrapping = TextWrapping.Wrap,
        };

        // The trailing space keeps the label apart from the value run.
        text.Inlines!.Add(new Run { Text = Labels.GetLabel(label) + " " });
        text.Inlines!.Add(valueRun);

        if (suffix != null)
        {
            text.Inlines!.Add(new Run { Text = Labels.GetLabel(suffix), Foreground = color! });
        }

        Children.Add(text);
    }
}
