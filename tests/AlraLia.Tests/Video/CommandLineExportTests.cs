/*
 * Runs the built AlraLia.dll in a child dotnet process with --export-analysis and checks its exit
 * codes and output. A saved analysis with two spans of a generated clip must export with exit code
 * 0 and a 1.2 s duration. A missing analysis file must give a nonzero code, and an analysis whose
 * clip is missing must give exactly 1. After that failed run, no output file may exist.
 */
using System.Diagnostics;
using Once.VideoAnalyser.DAL.AnalysisRW;
using Once.VideoAnalyser.Database.db;
using Xunit;

namespace AlraLia.Tests.Video;

// Runs the built program as a user does: `dotnet AlraLia.dll --export-analysis <analysis.xml> <out.mp4>`.
// The program takes the single-instance mutex first, so no other copy of it may be running.
public class CommandLineExportTests
{
    /// <summary>
    /// Reads stdout and stderr at the same time so the child cannot block on a full pipe. Killing
    /// the process closes both streams, which lets output.Result finish for the failure message.
    /// </summary>
    private static int Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AlraLia.dll"));
        args.ToList().ForEach(psi.ArgumentList.Add);
        using var p = Process.Start(psi)!;
        var output = Task.WhenAll(p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
        if (!p.WaitForExit(60_000)) // the program itself would wait 300 s
        {
            p.Kill(true);
            Assert.Fail("the export did not end: " + string.Concat(output.Result));
        }
        return p.ExitCode;
    }

    private static string Analysis(string clip)
    {
        // The spans are 0.2–0.6 s (0.4 s) and 1.0–1.8 s (0.8 s), so the export should last 1.2 s.
        var va = DBVideoAnalysis.CreateNew();
        va.VideoActions.Add(new() { VideoFilepath = clip, StartTime = 0.2, EndTime = 0.6, ActionName = "a" });
        va.VideoActions.Add(new() { VideoFilepath = clip, StartTime = 1.0, EndTime = 1.8, ActionName = "b" });
        // A GUID in the name keeps separate runs from sharing files.
        string file = Path.Combine(Path.GetTempPath(), $"alralia-cli-{Guid.NewGuid():N}.xml");
        using (var f = File.Create(file))
            AnalysisRW.Save(f, va);
        return file;
    }

    [Fact]
    public void Export_analysis_writes_the_actions_and_fails_with_an_exit_code_on_missing_input()
    {
        string clip = VideoPlayerTests.MakeClip();
        string output = Path.Combine(Path.GetTempPath(), $"alralia-cli-{Guid.NewGuid():N}.mp4");

        string good = Analysis(clip), bad = Analysis("/nonexistent/clip.mp4");
        Assert.Equal(0, Run("--export-analysis", good, output));
        // ffprobe prints only the container duration, which is compared to 1.2 with a precision of
        // two decimals.
        using (var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", output])
                   { RedirectStandardOutput = true })!)
            Assert.Equal(1.2, double.Parse(probe.StandardOutput.ReadToEnd(), System.Globalization.CultureInfo.InvariantCulture), 2);
        File.Delete(output);

        // Only nonzero is required when the analysis file itself is missing; the exit code is not
        // pinned.
        Assert.NotEqual(0, Run("--export-analysis", "/nonexistent/analysis.xml", output));
        Assert.Equal(1, Run("--export-analysis", bad, output));
        Assert.False(File.Exists(output));
        // Reached only if every assertion passed, so a failing run leaves its temporary files
        // behind.
        new[] { clip, good, bad }.ToList().ForEach(File.Delete);
    }
}
