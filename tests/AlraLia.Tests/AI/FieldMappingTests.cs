/*
 * Tests how video positions are turned into field meters. A fixed projective transform (ToVideo)
 * produces exact video points for known terrain points. Those points feed
 * SimpleHomographyPointMapper, HomographyRansac and every registered terrain's snap points, and a
 * learned mapping must give back the meters it was taught. Two headless-UI tests drive the field
 * mapping controls in a shown window. One accepts a terrain change and checks that the old mapping
 * is gone; the other checks that an AI notice waits behind an open field mapping dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.CustomUserControl;
using Once.VideoAnalyser.UI.Dialogs.MessageBox;
using SkiaSharp;
using Xunit;

namespace AlraLia.Tests.AI;

public class FieldMappingTests
{
    // A camera view of a 105 x 68 m pitch: terrain meters to video [0;1].
    private static readonly double[] Camera = { 0.006, 0.002, 0.1, 0.0001, 0.009, 0.2, 0.00002, 0.004, 1 };

    /// <summary>
    /// Treats Camera as a row-major 3x3 homography: x' = (c0 x + c1 y + c2) / w and y' = (c3 x + c4
    /// y + c5) / w, with w = c6 x + c7 y + c8. For the corner (0, 0), w is 1 and the result is
    /// (0.1, 0.2).
    /// </summary>
    private static (double x, double y) ToVideo(double x, double y)
    {
        var w = Camera[6] * x + Camera[7] * y + Camera[8];
        return ((Camera[0] * x + Camera[1] * y + Camera[2]) / w, (Camera[3] * x + Camera[4] * y + Camera[5]) / w);
    }

    [Fact]
    public void FourExactPairsMapOtherPointsExactlyAfterStoring()
    {
        (double x, double y)[] terrain = { (0, 0), (105, 0), (105, 68), (0, 68) };
        var mapper = new SimpleHomographyPointMapper();
        // The video points are the images of the four pitch corners, which fix a homography
        // exactly, and the test expects LearnMapping to return null for them.
        Assert.Null(mapper.LearnMapping(terrain.Select(p => ToVideo(p.x, p.y)).ToArray(), terrain));
        var field = new FieldMapper("Football", 105, 68);
        // The mapper is stored at time 12.5 on the field's temporal mapper, so it is part of what
        // Serialize writes and Deserialize restores.
        field.TemporalPointMapper.Add(mapper, 12.5);

        var loaded = FieldMapper.Deserialize(field.Serialize())!;
        // The interior point (52.5, 30) was never learned, so mapping it back to within 6 decimals
        // shows that the whole homography survived the round trip.
        var ((x, y), found) = loaded.TemporalPointMapper.TransformPoint(ToVideo(52.5, 30), 13);
        Assert.True(found);
        Assert.Equal(52.5, x, 6);
        Assert.Equal(30, y, 6);
        // The same point looked up at time 20 must report not found, while the lookup at 13 found
        // the mapping.
        Assert.False(loaded.TemporalPointMapper.TransformPoint(ToVideo(52.5, 30), 20).Item2);
    }

    [Fact]
    public void RansacFindsTheHomographyPastOneOutlier()
    {
        (double x, double y)[] snaps = { (0, 0), (105, 0), (105, 68), (0, 68), (52.5, 34), (16.5, 20), (88.5, 48) };
        // Converts each snap point to pixels on a 1920 x 1080 frame and shifts only index 4, the
        // centre (52.5, 34), 80 px to the right, so it is the single outlier.
        var detections = snaps.Select((p, i) =>
        {
            var (vx, vy) = ToVideo(p.x, p.y);
            var outlier = i == 4 ? 80 : 0;
            return new DetectedKeypoint(i, (float)(vx * 1920 + outlier), (float)(vy * 1080), 0.9f);
        }).ToArray();

        // The expected mask is true at every index except 4, so the estimate must keep the six
        // consistent points and reject the shifted one.
        var (h, inliers) = HomographyRansac.Estimate(detections, snaps, 200, 3, 1337);

        Assert.NotNull(h);
        Assert.Equal(new[] { true, true, true, true, false, true, true }, inliers);
    }

    [Fact]
    public void EachTerrainImplementationMapsItsOwnReferencePoints()
    {
        // For each registered terrain, its own snap points are turned into meters, projected
        // through Camera, learned back and validated. Every point must come back to within 1e-3
        // and lie on the side of the field its name gives.
        foreach (var (type, make) in FieldMappingTerrainRegistry.AvailableTerrainImplementation)
        {
            var terrain = make();
            double w = terrain.FieldDefaultWidth, h = terrain.FieldDefaultHeight, scale = terrain.MetersToPreviewPixels;
            // Drawing fills the snap points the user clicks, in preview pixels with the margin.
            terrain.DrawTerrain(new SKCanvas(new SKBitmap(512, 512)), (float)w, (float)h);
            // Snap points are read up to the first (0, 0) entry, and dividing by
            // MetersToPreviewPixels turns preview pixels into meters that still include the
            // margin.
            var meters = terrain.SnapPoints.TakeWhile(p => p != (0, 0)).Select(p => (p.x / scale, p.y / scale)).ToArray();
            // The camera sees the terrain and its margins where it sees the 105 x 68 m pitch.
            double sx = 105 / (w + 2 * terrain.Offset), sy = 68 / (h + 2 * terrain.OffsetY);
            var video = meters.Select(p => ToVideo(p.Item1 * sx, p.Item2 * sy)).ToArray();

            var mapper = new SimpleHomographyPointMapper();
            Assert.Null(mapper.LearnMapping(video, meters));
            Assert.Null(HomographyValidation.Validate(mapper, video, meters, w, h, terrain.Offset, terrain.OffsetY));
            for (int i = 0; i < meters.Length; i++)
            {
                var (x, y) = mapper.TransformPoint(video[i]);
                var name = $"{type} {terrain.GetSnapPointName(i)}";
                Assert.True(Math.Abs(x - meters[i].Item1) < 1e-3 && Math.Abs(y - meters[i].Item2) < 1e-3, name);
                // Read as the drawings read a mapped point: on the field, on the side the name says.
                double u = (x - terrain.Offset) / w, v = (y - terrain.OffsetY) / h;
                Assert.True(u is > -1e-3 and < 1.001 && v is > -1e-3 and < 1.001, name);
                Assert.False(name.Contains("left") && u >= .5 || name.Contains("right") && u <= .5
                    || name.Contains("farther") && v >= .5 || name.Contains("closer") && v <= .5, name);
            }
        }
    }

    /// <summary>
    /// Gives a Football field a mapping at time 1 and picks Futsal in the settings, then confirms
    /// the delete prompt. The field must take Futsal's 40 x 20 size and keep no mapped time.
    /// </summary>
    [AvaloniaFact]
    public void AnAcceptedTerrainChangeDeletesTheOldTerrainsMapping()
    {
        TestSetup.Start();
        var field = new FieldMapper("Football", 105, 68);
        var football = new SimpleHomographyPointMapper();
        // The video corners 0.1 to 0.9 map to a 105 x 68 rectangle shifted by 3 m on each axis,
        // which is a valid four-point mapping.
        football.LearnMapping(new[] { (0.1, 0.1), (0.9, 0.1), (0.9, 0.9), (0.1, 0.9) }, new[] { (3.0, 3.0), (108.0, 3.0), (108.0, 71.0), (3.0, 71.0) });
        field.TemporalPointMapper.Add(football, 1);
        var mapping = new FieldMappingToTerrainControl();
        var overlay = new Grid { DataContext = field }; // dialogs build once they inherit a view model
        var window = new Window { Width = 900, Height = 700, Content = new Grid { Children = { mapping.GetFieldMappingControls(), overlay } } };
        window.Show();
        VideoAnalyserApplication.DialogService = new DialogService();
        TestSetup.Dialogs(window, overlay);
        mapping.Refresh(1, field, () => { }, () => { }, new SKBitmap(640, 360)); // as the draw view hands over a frame
        // Runs pending dispatcher jobs first so the target is laid out, then presses and releases
        // the left button 5 px inside the control's top-left corner, in window coordinates.
        void Click(Control on)
        {
            Dispatcher.UIThread.RunJobs();
            var at = on.TranslatePoint(new Point(5, 5), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        Click(window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "FieldMapping_SettingsButton_Content"));
        var settings = window.GetVisualDescendants().OfType<FieldMappingOptions>().Single();
        settings.TerrainTypeSelector.SelectedItem = "Futsal";
        Click(settings.btnAcceptChanges);
        // The yes button is found as the first button with the Once-ButtonGreen class in the
        // overlay, where TestSetup.Dialogs shows dialogs.
        Click(overlay.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("Once-ButtonGreen"))); // "change and delete?" yes
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(("Futsal", 40.0, 20.0), (field.Type, field.Width, field.Height));
        Assert.Empty(field.TemporalPointMapper.MappedTimeValues);
    }

    /// <summary>
    /// Opens field mapping as a dialog and then runs an AI check that returns false. Its notice
    /// must not replace the dialog: the overlay holds only the mapping until it closes, and then a
    /// message box takes its place.
    /// </summary>
    [AvaloniaFact]
    public void AnAiNoticeWaitsForTheFieldMappingDialogInsteadOfReplacingIt()
    {
        TestSetup.Start();
        var (_, overlay, dialogs) = TestSetup.DialogWindow();
        var mapping = new CustomUserControlDialog(new FieldMappingToTerrainControl().GetFieldMappingControls(), "FieldMapping_Title", () => { });
        dialogs.ShowDialog(mapping); // as the draw view opens field mapping

        // Player detection of a frame stepped to while mapping finds no AI (a key of its own: each notifies once a run).
        Assert.False(VideoAnalyserApplication.EnsureAiAvailableOrNotifyOnce(nameof(AnAiNoticeWaitsForTheFieldMappingDialogInsteadOfReplacingIt)));
        // Running the queued jobs gives any notice its chance to show before the overlay is
        // checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(mapping, overlay.Children.Single());

        // Closing the field mapping dialog lets the waiting notice into the overlay.
        dialogs.CloseDialog();
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<MessageBoxDialog>(overlay.Children.Single());
    }
}
