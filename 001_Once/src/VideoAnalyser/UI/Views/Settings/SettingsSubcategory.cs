using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.Settings;

/// <summary>
/// One entry of the general settings list: a link that scrolls to the named section of the view.
/// </summary>
public class SettingsSubcategory : ViewModelBase
{
    private bool isSelected;

    public string SubcategoryName { get; set; }
    public string DisplayName { get; set; }
    public string SubcategoryLinkControlName { get; set; }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
