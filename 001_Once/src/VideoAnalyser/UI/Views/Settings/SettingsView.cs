/*
 * Builds two read-only blocks of the settings screen in code: one with licence details (machine
 * id, version, end date, download expiry) and one with the registered user's name, country, phone
 * and email. Each method fills a grid the caller supplies and stacks rows by Grid.Row. Each row is
 * split into two equal halves, and each half holds a label and a value in a one-to-two column
 * ratio. Label text comes from Labels.GetLabel lookups. Values are bound to properties of the
 * DataContext object as it stands when the method runs. The machine id text and its message block
 * are stored in fields of the partial class, and a press on the id goes to
 * MachineIdValue_PointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;

namespace Once.VideoAnalyser.UI.Views.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Fills the section with a bold title in row 0, machine id and version side by side in row 1,
    /// and licence end date and download expiry in row 2. The caller's grid must define those rows
    /// for them to stack.
    /// </summary>
    private void CreateLicenceInfoSection(Grid section)
    {
        // A null grid is ignored rather than thrown on, so nothing is created, no fields are set
        // and no handler is attached.
        if (section == null)
        {
            return;
        }

        // Row 0 holds the title, with a fixed white brush rather than one looked up in resources
        // like the green message brush below.
        var title = new TextBlock()
        {
            [Grid.RowProperty] = 0,
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_Licence_LicenceInfoText"),
            FontWeight = FontWeight.Bold
        };
        section.Children.Add(title);

        // Two equal star columns split the width in half, and each half is split again as "*, 2*".
        // In a 600 pixel section, a label therefore gets 100 pixels and its value 200.
        var infoGrid = new Grid()
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 10, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*, *"),
        };
        section.Children.Add(infoGrid);

        var encodedCodeColumn = new Grid()
        {
            [Grid.ColumnProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*, 2*"),
        };
        infoGrid.Children.Add(encodedCodeColumn);

        var encodedIdTextBlock = new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_Licence_MachineId"),
            TextWrapping = TextWrapping.Wrap
        };

        encodedCodeColumn.Children.Add(encodedIdTextBlock);

        // A horizontal panel keeps the id and its message on one line, with the message following
        // the id instead of taking a fixed column.
        var encodedIdPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 0, 0),
        };

        encodedCodeColumn.Children.Add(encodedIdPanel);

        // Stored in a field so other members can reach it. Both bindings take their Source from
        // DataContext at this moment, so a later DataContext replacement does not reach them, and
        // the section should be built after the view model is assigned. The text shows MachineId
        // while the tooltip shows FullMachineId.
        machineIdValue = new TextBlock()
        {
            FontSize = 14,
            Cursor = new Cursor(StandardCursorType.Hand),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.MachineId") { Source = DataContext },
            [!ToolTip.TipProperty] = new Binding("LicenceViewModel.FullMachineId") { Source = DataContext }
        };

        // Subscribed with += on the newly created block, so each call to this method gives its new
        // block its own subscription.
        machineIdValue.PointerPressed += MachineIdValue_PointerPressed;

        encodedIdPanel.Children.Add(machineIdValue);

        // Starts hidden and with no text, and this method never shows it or fills it. Its brush is
        // looked up in application resources. With no current application, or a resource that is
        // missing or not an IBrush, the as-cast yields null.
        machineIdMsg = new TextBlock()
        {
            IsVisible = false,
            Foreground = Application.Current?.FindResource("OnceColor-Green") as IBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
        };

        encodedIdPanel.Children.Add(machineIdMsg);

        // Version fills the right half of row 1, beside the machine id, with the same one-to-two
        // label and value split.
        var versionRow = new Grid()
        {
            [Grid.ColumnProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*, 2*"),
        };

        infoGrid.Children.Add(versionRow);

        var versionTitle = new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_Licence_VersionName"),
            TextWrapping = TextWrapping.Wrap
        };

        versionRow.Children.Add(versionTitle);

        var latestVersionName = new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            Margin = new Thickness(10, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.LicenceVersionName") { Source = DataContext }
        };

        versionRow.Children.Add(latestVersionName);


        // Row 2 repeats the half-and-half layout of row 1, so the end date lines up under the
        // machine id and the download expiry under the version.
        var licenceEndTimeRow = new Grid()
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 10, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*, *")
        };

        section.Children.Add(licenceEndTimeRow);

        var licenceEndTimeCol = new Grid()
        {
            [Grid.ColumnProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*, 2*")
        };

        licenceEndTimeRow.Children.Add(licenceEndTimeCol);

        var licenceEndTimeTitle = new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_Licence_LicenceEndTime"),
            TextWrapping = TextWrapping.Wrap
        };

        licenceEndTimeCol.Children.Add(licenceEndTimeTitle);

        var licenceEndTimeDate = new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.LicenceEndDate") { Source = DataContext }
        };

        licenceEndTimeCol.Children.Add(licenceEndTimeDate);

        // Visibility binds to ShowLicenceDownloadExpiresAt on DataContext itself, not through
        // LicenceViewModel. When that property is false the right half of row 2 disappears while
        // the end date stays.
        var licenceDownloadExpirationTimeRow = new Grid()
        {
            [Grid.ColumnProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*, 2*"),
            Cursor = new Cursor(StandardCursorType.Hand),
            [!Grid.IsVisibleProperty] = new Binding("ShowLicenceDownloadExpiresAt") { Source = DataContext }
        };

        licenceEndTimeRow.Children.Add(licenceDownloadExpirationTimeRow);

        var licenceDownloadExpiredTimeTitle = new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_Licence_LicenceDownloadExpirationTime"),
            TextWrapping = TextWrapping.Wrap
        };

        licenceDownloadExpirationTimeRow.Children.Add(licenceDownloadExpiredTimeTitle);

        // Its tooltip also binds directly on DataContext (LicenceDownloadExpiresAtTooltip), while
        // its text comes from LicenceViewModel.
        var licenceDownloadExpiredTimeDate = new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.LicenceDownloadExpirationTime") { Source = DataContext },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!ToolTip.TipProperty] = new Binding("LicenceDownloadExpiresAtTooltip") { Source = DataContext }
        };

        licenceDownloadExpirationTimeRow.Children.Add(licenceDownloadExpiredTimeDate);

    }


    /// <summary>
    /// Follows the licence section's layout across four rows: title, first and last name, country
    /// and phone, then a row with only its left half filled. Every value is a TextBlock binding, so
    /// this section only displays user data and never edits it.
    /// </summary>
    private void CreateUserInfoSection(Grid section)
    {
        // As in the licence section, a null grid ends the method before anything is added.
        if (section == null)
        {
            return;
        }

        var title = new TextBlock()
        {
            [Grid.RowProperty] = 0,
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_Licence_UserInfoText"),
            FontWeight = FontWeight.Bold
        };
        section.Children.Add(title);

        var userInfoGrid = new Grid()
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 10, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*, *"),
        };
        section.Children.Add(userInfoGrid);

        var firstNameRow = new Grid()
        {
            [Grid.ColumnProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*, 2*"),
        };
        userInfoGrid.Children.Add(firstNameRow);

        // Labels here use the StartForm* keys rather than SettingsView_* keys, so editing those
        // label entries changes this section as well.
        firstNameRow.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("StartFormName"),
            TextWrapping = TextWrapping.Wrap
        });

        firstNameRow.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.FirstName") { Source = DataContext }
        });

        var lastNameRow = new Grid()
        {
            [Grid.ColumnProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*, 2*"),
        };
        userInfoGrid.Children.Add(lastNameRow);

        lastNameRow.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("StartFormLastName"),
            TextWrapping = TextWrapping.Wrap
        });

        lastNameRow.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.LastName") { Source = DataContext }
        });

        var countryNameRow = new Grid()
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 10, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*, *")
        };
        section.Children.Add(countryNameRow);

        var countryTitle = new Grid()
        {
            [Grid.ColumnProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*, 2*")
        };
        countryNameRow.Children.Add(countryTitle);

        countryTitle.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("StartFormCountry"),
            TextWrapping = TextWrapping.Wrap
        });

        // Country binds to LicenceCountry on DataContext directly, unlike the neighbouring values
        // that go through LicenceViewModel.
        countryTitle.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LicenceCountry") { Source = DataContext }
        });

        var phoneNumberRow = new Grid()
        {
            [Grid.ColumnProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*, 2*"),
        };
        countryNameRow.Children.Add(phoneNumberRow);

        phoneNumberRow.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Text = Labels.GetLabel("StartFormPhone"),
        });

        phoneNumberRow.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.PhoneNumber") { Source = DataContext }
        });

        // Row 3 carries a 10 pixel right margin the other rows lack. Only its left half is filled,
        // so the right half stays empty.
        var addressRow = new Grid()
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(0, 10, 10, 0),
            ColumnDefinitions = new ColumnDefinitions("*, *")
        };
        section.Children.Add(addressRow);

        var addressTitleEmail = new Grid()
        {
            [Grid.ColumnProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*,2*"),
        };
        addressRow.Children.Add(addressTitleEmail);

        addressTitleEmail.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 14,
            Text = Labels.GetLabel("StartFormAddress"),
            TextWrapping = TextWrapping.Wrap
        });

        addressTitleEmail.Children.Add(new TextBlock()
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LicenceViewModel.EmailAddress") { Source = DataContext }
        });
    }



}
