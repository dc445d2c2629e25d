using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Xunit;

namespace AlraLia.Tests.CoreUi;

public class SharedControlsTests
{
    private static Color LoadCommonResources(string key)
    {
        if (!Application.Current!.TryFindResource(key, out _))
            Application.Current.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia"))
                { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
        return ((ISolidColorBrush)Application.Current.FindResource(key)!).Color;
    }

    [AvaloniaFact]
    public void EveryIconKeyDrawsInTheNamedColourAndAMissingPictureShowsTheRedQuestionMark()
    {
        var green = LoadCommonResources("OnceColor-Green");
        foreach (var key in StringToIImageResolver.GetAllAvailableIcons())
        {
            var image = Assert.IsType<DrawingImage>(StringToIImageResolver.Resolve(key + "|OnceColor-Green"));
            var drawing = Assert.IsType<GeometryDrawing>(image.Drawing);
            Assert.Equal(green, ((ISolidColorBrush)drawing.Brush!).Color);
        }
        var missing = Assert.IsType<DrawingImage>(StringToIImageResolver.Resolve("avares://AlraLia/Resources/none.png"));
        Assert.Equal(Colors.Red, ((ISolidColorBrush)((GeometryDrawing)missing.Drawing!).Brush!).Color);
    }

    [AvaloniaFact]
    public void ImageButtonIsEnabledOnlyWhileItsCommandCanRun()
    {
        LoadCommonResources("OnceColor-Disabled");
        var canRun = false;
        var command = new RelayCommand(() => { }, () => canRun);
        var button = new ImageButtonControl { Image = "PlayIcon|OnceColor-Green", DisabledImage = "PlayIcon|OnceColor-Disabled", Command = command };
        Assert.False(button.IsEnabled);
        canRun = true;
        command.RaiseCanExecuteChanged();
        Assert.True(button.IsEnabled);
    }
}
