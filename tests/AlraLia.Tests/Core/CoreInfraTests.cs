/*
 * Checks two infrastructure pieces against the real data and log folders. Encrypted settings must
 * survive a reload without the secret appearing in settings.json, and a value stored plain must
 * not read back as encrypted. Log files must be listed newest first by the time in their names,
 * while other files in the same folder are left out. Each test uses its own key or files and
 * removes them in finally.
 */
using System.IO;
using Avalonia.Headless.XUnit;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Resources;
using Xunit;

namespace AlraLia.Tests.Core;

public class CoreInfraTests
{
    // Settings change on the UI thread in the program, and open views listen to them.
    [AvaloniaFact]
    public void EncryptedSettingSurvivesReloadAndIsNotStoredInPlainText()
    {
        // A new key on every run keeps a value left by an earlier failed run from affecting this
        // one.
        string key = "Test_Encrypted_" + Guid.NewGuid().ToString("N");
        const string secret = "WebDAV<::sep::>user<::sep::>p4ss";
        try
        {
            AppSettings.SetEncrypted(key, secret);
            // The read after Load checks the value as it was reloaded, not only as it was set.
            AppSettings.Load();

            Assert.Equal(secret, AppSettings.GetEncrypted(key));
            Assert.DoesNotContain("p4ss", File.ReadAllText(Path.Combine(ResourceManager.GetDataDirectory(), "settings.json")));

            // A value that was never encrypted is not handed out as if it were.
            AppSettings.Set(key, "plain text");
            Assert.Null(AppSettings.GetEncrypted(key));
        }
        finally
        {
            AppSettings.Remove(key);
        }
    }

    [Fact]
    public void LogFilesAreListedNewestFirstAndForeignFilesAreLeftOut()
    {
        string dir = Path.GetDirectoryName(ResourceManager.GetLogPath());
        // The newer file falls on a later day but at an earlier hour, so the order must come from
        // the whole timestamp in the name.
        string older = Path.Combine(dir, "log_2001-01-01_10-00-00.txt");
        string newer = Path.Combine(dir, "log_2001-01-02_09-00-00.txt");
        string foreign = Path.Combine(dir, "notes_2001.txt");
        try
        {
            File.WriteAllText(older, "a");
            File.WriteAllText(newer, "b");
            File.WriteAllText(foreign, "c");

            List<string> files = ResourceManager.GetLogFiles().ToList();

            Assert.True(files.IndexOf(newer) >= 0 && files.IndexOf(newer) < files.IndexOf(older));
            Assert.DoesNotContain(foreign, files);
            Assert.True(ResourceManager.TryParseLogFileName("log_2001-01-02_09-00-00.txt", out DateTime time));
            Assert.Equal(new DateTime(2001, 1, 2, 9, 0, 0), time);
            Assert.False(ResourceManager.TryParseLogFileName("log_yesterday.txt", out _));
        }
        finally
        {
            File.Delete(older);
            File.Delete(newer);
            File.Delete(foreign);
        }
    }
}
