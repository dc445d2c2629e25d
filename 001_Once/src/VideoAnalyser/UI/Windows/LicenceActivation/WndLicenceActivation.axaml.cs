/*
 * Licence activation window. Its opener assigns OnClose, as DeactivateLicenceCommand does, and the
 * Loaded handler attached in the constructor has an empty body.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation;

public partial class WindowLicenceActivation : Window
{
	public Action<string> OnClose { get; set; }

	public WindowLicenceActivation()
	{
		InitializeComponent();

		
    		this.Loaded += WndAboutVideoAnalyzer_Loaded;
	}

	private void WndAboutVideoAnalyzer_Loaded(object sender, RoutedEventArgs e)
	{
		
	
	}
}
