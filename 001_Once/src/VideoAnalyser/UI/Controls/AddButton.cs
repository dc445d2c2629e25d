using Avalonia.Controls;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// One Add row of the sidebar's time-segment page: the segment kind, the wide button, its label,
/// the note telling what the add would do and the rate picker (none on the Pause page).
/// </summary>
internal sealed record AddButton(BandKind Kind, Button Button, TextBlock Text, TextBlock Effect, SidebarBuilder.Picker? Rate);
