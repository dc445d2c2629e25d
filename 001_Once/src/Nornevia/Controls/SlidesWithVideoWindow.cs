/*
 * Presents a list of slides, each a title, a video file and a subtitle entry, in a fixed-size
 * window with previous and next buttons and keyboard control of the playing video. BuildContent
 * creates the layout once. ShowSlide fills it for one slide and posts asynchronous construction of
 * a player, and Navigate moves between slides with wrap-around. ShowSlide's posted work and the
 * Closing handler share SlideVersion, so a player that finishes construction after the slide
 * changed or the window closed is closed instead of attached.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Nornevia.Controls;
using System.Linq;
using Avalonia.Platform.Storage;
using NLog;
using System.Runtime.ExceptionServices;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Nornevia.Controls;

public class SlidesWithVideoWindow:Window
{
    private int Index;
    private readonly List<(string, string, string)> SlideDefinitions;
    private VideoPlayer VideoPlayer;
    private Grid MainGrid;
    private Border SlideContainer;
    private TextBlock TitleText;
    private TextBlock ContentText;
    private Button NextButton;
    private Button PreviousButton;
    private TextBlock SlideCounter;
    private Border VideoPlayerBorder;
    private int SlideVersion;

    public SlidesWithVideoWindow(string title, IEnumerable<(string Title, string VideoFile, string SubtitleFile)> slideDefinitions, string backgroundColor = "#303133"){
        // Materialized once so the count and indexing stay fixed. An empty sequence leaves the
        // placeholder in place and the counter at "-".
        SlideDefinitions = slideDefinitions.ToList();
        Width = 768;
        Height = 640;
        Title = title;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BuildContent(backgroundColor);
        ShowSlide(0);

        // Keys are ignored while no player exists or the current one is closed. This also covers
        // the gap between ShowSlide closing the old player and the posted work assigning the new
        // one.
        this.KeyDown+=(object sender, KeyEventArgs e) =>
		{
            if(VideoPlayer == null || !VideoPlayer.IsOpen) return;
            if(e.Key == Key.Space){
                VideoPlayer.QueueMessages([new VideoPlayerMessage_TogglePlayPause()]);
            }else if(e.Key == Key.R){
                VideoPlayer.QueueMessages([new VideoPlayerMessage_Seek(){Time = 0}]);
            }else if(e.Key == Key.OemPlus){
                // Plus moves any speed below 1.0 straight to 1.0 and otherwise adds 1.0, so 0.5
                // becomes 1.0 and 2.0 becomes 3.0. A Continue message follows in the same batch.
                VideoPlayer.QueueMessages([new VideoPlayerMessage_SetSpeed(){Speed = VideoPlayer.VideoSpeed < 1.0 ? 1.0 : VideoPlayer.VideoSpeed+1.0, OnProcessed = () => {Console.WriteLine("+"); }}, new VideoPlayerMessage_Continue()]);
            }else if(e.Key == Key.OemMinus){
                // Minus subtracts 1.0 from the current speed with no floor in this handler, so a
                // speed of 1.0 requests 0.0.
                VideoPlayer.QueueMessages([new VideoPlayerMessage_SetSpeed(){Speed = VideoPlayer.VideoSpeed-1.0, OnProcessed = () => {Console.WriteLine("-"); }}, new VideoPlayerMessage_Continue()]);
            }else if(e.Key == Key.Left){
                // The target is computed from VideoPlayer.Time as read at the keypress, 5.0 back
                // here and 5.0 forward for Right, and a Continue follows in the same batch.
                VideoPlayer.QueueMessages([new VideoPlayerMessage_Seek(){Time = VideoPlayer.Time-5.0, OnProcessed = () => {Console.WriteLine("<-"); }}, new VideoPlayerMessage_Continue()]);
            }else if(e.Key == Key.Right){
                VideoPlayer.QueueMessages([new VideoPlayerMessage_Seek(){Time = VideoPlayer.Time+5.0, OnProcessed = () => {Console.WriteLine("->"); }}, new VideoPlayerMessage_Continue()]);
            }
            // Every key is marked handled while a player is open, including keys not matched
            // above.
            e.Handled = true;
        };

        this.Closing+=(object? s, WindowClosingEventArgs e)=>
		{
            // Bumping the version makes any construction still pending from ShowSlide close its
            // own player when it finishes, rather than attaching it to a closing window.
            SlideVersion++;
            if(VideoPlayer != null && VideoPlayer.IsOpen){
                VideoPlayer.Close();
            }
        };
	}

    private void BuildContent(string backgroundColor){
        // The top row takes all remaining height for the slide, and the bottom row sizes to the
        // navigation buttons.
        MainGrid = new Grid{
            Background = new SolidColorBrush(Color.Parse(backgroundColor)),
            RowDefinitions = {
                new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition{ Height = GridLength.Auto }
            }
        };

        SlideContainer = new Border{
            Background = Brushes.Transparent,
            Padding = new Avalonia.Thickness(20ul),
            Margin = new Avalonia.Thickness(10ul)
        };

        var slideGrid = new Grid{
            RowDefinitions = {
                new RowDefinition{ Height = GridLength.Auto },
                new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition{ Height = GridLength.Auto }
            },
            ColumnDefinitions = {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };

        TitleText = new TextBlock{
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(TitleText, 0);

        VideoPlayerBorder = new Border{
            Background = Brushes.Transparent,
            Child = new TextBlock{
                Text = "Video Placeholder",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Margin = new Avalonia.Thickness(0, 0, 0, 20)
        };
        Grid.SetRow(VideoPlayerBorder, 1);

        ContentText = new TextBlock{
            FontSize = 16,
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        Grid.SetRow(ContentText, 2);

        slideGrid.Children.Add(TitleText);
        slideGrid.Children.Add(VideoPlayerBorder);
        slideGrid.Children.Add(ContentText);

        SlideContainer.Child = slideGrid;
        Grid.SetRow(SlideContainer, 0);
        MainGrid.Children.Add(SlideContainer);

        var navigationPanel = new StackPanel{
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 10,
            Margin = new Avalonia.Thickness(0, 10, 0, 10)
        };

        // Non-focusable buttons keep keyboard focus off them, so Space and the arrow keys reach
        // the window's KeyDown handler instead of pressing a button.
        PreviousButton = new Button{
            Content = "<",
            Foreground = new SolidColorBrush(Colors.White),
            Padding = new Avalonia.Thickness(15, 5),
            FontSize = 32.0,
            Focusable = false
        };
        PreviousButton.Click += (s, e) => Navigate(-1);
        navigationPanel.Children.Add(PreviousButton);

        SlideCounter = new TextBlock{
            Text = "-",
            FontSize = 32,
            Padding = new Avalonia.Thickness(15, 5),
            Foreground = new SolidColorBrush(Colors.White)
        };
        navigationPanel.Children.Add(SlideCounter);

        NextButton = new Button{
            Content = ">",
            Foreground = new SolidColorBrush(Colors.White),
            Padding = new Avalonia.Thickness(15, 5),
            FontSize = 32.0,
            Focusable = false
        };
        NextButton.Click += (s, e) => Navigate(1);
        navigationPanel.Children.Add(NextButton);
        Grid.SetRow(navigationPanel, 1);
        MainGrid.Children.Add(navigationPanel);

        Content = MainGrid;
    }

    private void ShowSlide(int index){
        // An out-of-range index, which includes any index when the list is empty, leaves the
        // current slide untouched.
        if(index < 0 || index >= SlideDefinitions.Count) return;
        Index = index;
        var slide = SlideDefinitions[index];
        TitleText.Text = slide.Item1;
        ContentText.Text = "";
        // Until the posted construction completes, the video area shows the video path as text.
        // The text stays if no control is returned.
        VideoPlayerBorder.Child = new TextBlock{
            Text = slide.Item2,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        SlideCounter.Text = $"{Index + 1} / {SlideDefinitions.Count}";

        // The previous slide's player is closed before the new one is requested. VideoPlayer still
        // points at that closed player until the posted work assigns the new one.
        if(VideoPlayer != null && VideoPlayer.IsOpen) VideoPlayer.Close();

        // Player construction is async and posted to the UI thread. Fast navigation can post
        // several of these; only the one for the slide now shown sets the Child and VideoPlayer.
        var version = ++SlideVersion;
        Avalonia.Threading.Dispatcher.UIThread.Post(async () => {
            var temp_track = slide.Item2;
            // The subtitle lambda ignores its argument and returns this slide's third tuple entry.
            // Because the slide tuple is captured, the value belongs to the slide that posted the
            // work even if navigation has happened since.
            var (control, player) = await VideoPlayerControl.ConstructVideoPlayerControlWithSlider(temp_track, Console.WriteLine, () => {}, false, null, "#00000000", VideoPlayerControl.MakeSubtitleRenderer(_=>slide.Item3));
            if(version != SlideVersion){
                if(player != null && player.IsOpen) player.Close();
                return;
            }
            if(control!=null) VideoPlayerBorder.Child = control;
            // Assigned even when null, which turns off keyboard control for this slide.
            this.VideoPlayer = player;
        });
    }

    private void Navigate(int direction){
        // Wraps at both ends. With 3 slides, Previous from index 0 gives -1, which becomes 2, and
        // Next from 2 gives 3, which becomes 0.
        int newIndex = Index + direction;
        if(newIndex < 0) newIndex = SlideDefinitions.Count - 1;
        else if(newIndex >= SlideDefinitions.Count) newIndex = 0;
        ShowSlide(newIndex);
    }
}
