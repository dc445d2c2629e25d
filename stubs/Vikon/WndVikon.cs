// Stand-in for the window of Vikon, a separate tool program of the maker that is not part of this
// program: it only says that the tool is not available.
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Vikon;

public class WndVikon : Window
{
    /// <summary>How the tool would hand a video back to the program to play.</summary>
    public Action<string>? PlayVideo { get; set; }

    public WndVikon(Dictionary<string, string> arguments)
    {
        Title = "Vikon";
        Width = 480;
        Height = 200;
        Content = new TextBlock
        {
            Text = "Vikon is not available in this build.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
