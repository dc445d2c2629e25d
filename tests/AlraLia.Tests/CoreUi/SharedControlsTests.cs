/*
 * Checks shared UI controls in the headless app. StringToIImageResolver turns an "icon|colour
 * resource" key into a single GeometryDrawing brushed in that colour, and gives a red drawing for
 * a missing picture or an unknown colour. Three controls must react to later changes: the toggle
 * button's width, the tab's icon when its bar turns vertical, and the image button's enabled state
 * following its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Xunit;

namespace AlraLia.Tests.CoreUi;

public class SharedControlsTests
{
    [AvaloniaFact]
    public void EveryIconKeyDrawsInTheNamedColourAndAMissingPictureShowsTheRedQuestionMark()
    {
        TestSetup.Start();
        var green = ((ISolidColorBrush)Application.Current!.FindResource("OnceColor-Green")!).Color;
        // Every key from GetAllAvailableIcons is tried, so an icon whose drawing is not one
        // GeometryDrawing fails here.
        foreach (var key in StringToIImageResolver.GetAllAvailableIcons())
        {
            var image = Assert.IsType<DrawingImage>(StringToIImageResolver.Resolve(key + "|OnceColor-Green"));
            var drawing = Assert.IsType<GeometryDrawing>(image.Drawing);
            Assert.Equal(green, ((ISolidColorBrush)drawing.Brush!).Color);
        }
        var missing = Assert.IsType<DrawingImage>(StringToIImageResolver.Resolve("avares://AlraLia/Resources/none.png"));
        Assert.Equal(Colors.Red, ((ISolidColorBrush)((GeometryDrawing)missing.Drawing!).Brush!).Color);
        var unknownColour = Assert.IsType<DrawingImage>(StringToIImageResolver.Resolve("PlayIcon|NoSuchColour"));
        Assert.Equal(Colors.Red, ((ISolidColorBrush)((GeometryDrawing)unknownColour.Drawing!).Brush!).Color);
    }

    [AvaloniaFact]
    public void ToggleButtonShowsAgainOnceItsImageArrives()
    {
        TestSetup.Start();
        // With only CheckedImage set, the toggle's MaxWidth is 0, which keeps it hidden; setting
        // UncheckedImage as well must make it positive.
        var toggle = new ToggleButtonControl { CheckedImage = "PlayIcon|OnceColor-Green" };
        Assert.Equal(0, toggle.MaxWidth);
        toggle.UncheckedImage = "PlayIcon|OnceColor-Grey";
        Assert.True(toggle.MaxWidth > 0);
    }

    [AvaloniaFact]
    public void TabKeepsItsIconWhenItsBarMovesOnTop()
    {
        TestSetup.Start();
        var tab = new TabViewControl { IconSource = (DrawingImage)StringToIImageResolver.Resolve("PlayIcon|OnceColor-Green") };
        // After the bar turns vertical, the one Image in the logical tree must still show the same
        // IconSource instance.
        tab.IsBarHorizontal = false;
        Assert.Same(tab.IconSource, tab.GetLogicalDescendants().OfType<Image>().Single().Source);
    }

    [AvaloniaFact]
    public void ImageButtonIsEnabledOnlyWhileItsCommandCanRun()
    {
        TestSetup.Start();
        // CanExecute reads canRun, and the button sees the change only after
        // RaiseCanExecuteChanged.
        var canRun = false;
        var command = new RelayCommand(() => { }, () => canRun);
        var button = new ImageButtonControl { Image = "PlayIcon|OnceColor-Green", DisabledImage = "PlayIcon|OnceColor-Disabled", Command = command };
        Assert.False(button.IsEnabled);
        canRun = true;
        command.RaiseCanExecuteChanged();
        Assert.True(button.IsEnabled);
    }
}
