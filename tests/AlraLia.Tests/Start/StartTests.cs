/*
 * Drives the program's non-public static start-up methods by reflection and checks three start
 * paths. Without a stored licence, CheckLicenceAsync takes the activation branch and shows the
 * activation window. The activation view model refuses both a failed token download and a badly
 * signed pasted licence. BackupDatabase zips the data folders' top-level files once and leaves the
 * zip alone on later runs. The tests swap shared static state, the dialog service and
 * XDG_CONFIG_HOME, and restore it in finally blocks so that later tests see the program as before.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;
using Xunit;

namespace AlraLia.Tests.Start;

public class StartTests
{
    /// <summary>
    /// Found by its full name in the assembly that holds VideoAnalyserApplication. If the type is
    /// renamed, GetType returns null and every Run call fails.
    /// </summary>
    private static readonly Type Program = typeof(VideoAnalyserApplication).Assembly.GetType("Once.VideoAnalyser.Program")!;

    /// <summary>
    /// Looks up a non-public static method by name alone, so an overloaded name throws
    /// AmbiguousMatchException. Exceptions thrown inside the invoked method arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object Run(string method, params object[] args) =>
        Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    // J1: no licence stored, no licence server reachable: the start does not proceed, the activation window shows.
    [AvaloniaFact]
    public async Task WithoutALicenceTheStartShowsTheActivationWindow()
    {
        // Loads the program's colour resources and ReactiveUI before any view is built.
        TestSetup.Start();
        // The test relies on no licence payload being stored, so a leftover payload file fails it
        // here and not later in a confusing way.
        Assert.False(VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists());
        // The dialog service is static and shared by all tests, so the old one is kept and put
        // back in finally.
        DialogService before = VideoAnalyserApplication.DialogService, dialogs = new();
        VideoAnalyserApplication.DialogService = dialogs;
        bool proceeded = false, activation = false;
        try
        {
            // The arguments are the proceed callback, the activation callback and a token. Invoke
            // returns object, so the result is cast to Task before it is awaited.
            await (Task)Run("CheckLicenceAsync", (Action)(() => proceeded = true),
                (Func<Task>)(() => { activation = true; return Task.CompletedTask; }), CancellationToken.None);
            Assert.False(proceeded);
            Assert.True(activation);
            // Reads the dialog service's private _viewHolder field to get the view it is showing.
            // IsType fails if anything other than the activation window is held.
            var wla = Assert.IsType<WindowLicenceActivation>(typeof(DialogService)
                .GetField("_viewHolder", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialogs));
            Assert.True(wla.IsVisible);
            // Closed so that the window does not stay open for the tests that follow.
            wla.Close();
        }
        finally { VideoAnalyserApplication.DialogService = before; }
    }

    // J2: a token whose download fails and a pasted text that is no valid signed licence are both refused.
    [AvaloniaFact]
    public async Task ActivationRefusesAFailedDownloadAndAnUnsignedPaste()
    {
        var vm = new WndLicenceActivationViewModel();
        // Runs one activation attempt and waits for it to settle. It polls every 50 ms, at most
        // 600 times (30 s), while the loading popup shows or no warning has appeared.
        async Task<string> Activate(string input)
        {
            vm.Token = input;
            vm.ActivateLicenceCommand.Execute(null);
            for (int i = 0; i < 600 && (vm.IsLoadingPopupVisible || string.IsNullOrEmpty(vm.WarningMessage)); i++)
                await Task.Delay(50);
            // After each attempt, successful or not, the command clears the entered token.
            Assert.Equal(string.Empty, vm.Token);
            return vm.WarningMessage;
        }

        Assert.Equal(Labels.GetLabel("LicenceActivationError_GeneralError"), await Activate("ABCD-1234-EFGH"));
        // Has the fields of a signed licence, but its signature cannot verify, so it gets the
        // payload error and not the download error.
        Assert.Equal(Labels.GetLabel("LicenceActivationError_PayloadInvalid"),
            await Activate("{\"data\":\"AAAA\",\"iv\":\"0123456789abcdef\",\"signature\":\"x\",\"protocol\":\"v1\"}"));
        // Neither refused attempt may leave a stored payload or a product name behind.
        Assert.False(VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists());
        Assert.True(string.IsNullOrEmpty(VideoAnalyserApplication.UserBaseManager.LicenceProductName));
    }

    // J37: the data folders' top-level files go into the backup once; a later start leaves the backup as it is.
    [Fact]
    public void BackupIsMadeOnceFromTheDataFolders()
    {
        // Kept so the variable can be restored, or removed again if it was unset (null).
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string home = Directory.CreateTempSubdirectory("alralia-backup").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home); // the data folder of this test only
        try
        {
            // The program's data folder under the redirected config home.
            string db = Path.Combine(home, "AlraLia", "Database");
            // The nested sub folder holds b.xml, which must stay out of the zip because only
            // top-level files are backed up.
            Directory.CreateDirectory(Path.Combine(db, "projects", "sub"));
            Directory.CreateDirectory(Path.Combine(db, "configurations"));
            File.WriteAllText(Path.Combine(db, "projects", "a.xml"), "<a/>");
            File.WriteAllText(Path.Combine(db, "projects", "sub", "b.xml"), "<b/>");
            File.WriteAllText(Path.Combine(db, "configurations", "c.xml"), "<c/>");

            Run("BackupDatabase");
            string zip = Path.Combine(db, "4.11.7_bak.zip");
            // Returns the entry names sorted, so the comparisons do not depend on the order in
            // which files were zipped.
            string[] Entries() { using var z = ZipFile.OpenRead(zip); return z.Entries.Select(e => e.FullName).Order().ToArray(); }
            Assert.Equal(new[] { "configurations/c.xml", "projects/a.xml" }, Entries());

            // Added after the first backup; it must not appear in the zip if the second run leaves
            // the backup as it is.
            File.WriteAllText(Path.Combine(db, "projects", "d.xml"), "<d/>");
            DateTime written = File.GetLastWriteTimeUtc(zip);
            Run("BackupDatabase");
            // An unchanged write time shows the second run did not rewrite the zip.
            Assert.Equal(written, File.GetLastWriteTimeUtc(zip));
            Assert.Equal(new[] { "configurations/c.xml", "projects/a.xml" }, Entries());
            // No temporary zip may be left next to the backup.
            Assert.False(File.Exists(zip + ".tmp"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Directory.Delete(home, true);
        }
    }
}
