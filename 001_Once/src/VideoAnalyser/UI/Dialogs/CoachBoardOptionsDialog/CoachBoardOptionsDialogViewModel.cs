/*
 * Builds a new coach board training from the current video analysis and opens it in a coach board
 * window; the dialog's commands start this flow or open the project list. Creating a training
 * picks a sport label from the field mapper's terrain type, then optionally auto-places player
 * symbols: one-shot detection boxes from the current frame are projected through the field mapper
 * onto the terrain, and jersey color histograms are clustered into two teams plus goalkeepers and
 * a referee. When a field mapper exists, the terrain is also rendered to a PNG, and player
 * positions are remapped into that image's normalized space. The training is then saved through
 * the repository before the window is created.
 */
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;
using System.Collections.Generic;
using System.Linq;
using Once.VideoAnalyser.UI.Views.Draw;
using Avalonia.Threading;
using Once.VideoAnalyser.UI.Controls;
using SkiaSharp;
using System;
using Once.CoachBoard.UI.Core;
using Once.CoachBoard.DAL.Repositories;
using Once.CoachBoard.UI.ViewModels;
using Once.VideoAnalyser.Localization;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using System.Text.Json;
using System.IO;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia;

namespace Once.VideoAnalyser.UI.Dialogs.CoachBoardOptionsDialog
{
    /// <summary>
    /// Dialog view model that wraps the drawing view model; every command it exposes is enabled
    /// only while that view model is in edit mode.
    /// </summary>
    public class CoachBoardOptionsDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// The drawing view model supplies the video, the field mapper, the detection control, the
        /// logger, the dialog service and the analysis title used throughout.
        /// </summary>
        private readonly DrawViewModel viewModel;

        public Command NewCoachBoardProjectCommand { get; private set; }
        public Command ShowCoachBoardProjectsCommand { get; private set; }
        public Command CloseDialogCommand { get; private set; }

        /// <summary>
        /// Holds the coach board window most recently opened by either the project list command or
        /// NewCoachBoardProject.
        /// </summary>
        public WndCoachBoard WndCoachBoard { get; set; }

        public DrawViewModel ViewModel
        {
            get { return viewModel; }
        }

        /// <summary>
        /// Size of the rendered auto field image; ComputeAutoFieldFit, TryRenderAutoFieldToPng and
        /// RemapAutoPlayerPositionsToFieldImage must all use the same values, or the symbols will
        /// not line up with the drawn lines.
        /// </summary>
        private const int AutoFieldCanvasWidth = 2048;
        private const int AutoFieldCanvasHeight = 1152;
        /// <summary>
        /// Empty margin in pixels kept on each side of the canvas when the terrain is fitted.
        /// </summary>
        private const float AutoFieldInsetPx = 8f;
        /// <summary>
        /// Per-detection working record: a position normalized to the field size, plus an optional
        /// jersey histogram whose confidence is in 0..1. SKColors.Empty as TeamColor means no team
        /// has been assigned yet.
        /// </summary>
        private sealed class AutoMappedPlayerCandidate
        {
            public SKPoint PositionNormalized;
            public SKColor TeamColor;
            public bool HasColorHistogram;
            public float[] ColorHistogram;
            public float HistogramConfidence;
        }

        /// <summary>
        /// The declaration order sets each sport's index in LoadSports, and that index is stored as
        /// the training's SportIndex; reordering these members changes the stored indices.
        /// </summary>
        private enum Sports
        {
            Football = 0,
            Basketball = 1,
            AmericanFootball = 2,
            Handball = 3,
            IceHockey = 4,
            FieldHockey = 5,
            Futsal = 6,
            Rugby = 7,
            RollerHockey = 8,
            Polo = 9,
        }

        /// <summary>
        /// Team colors are compared by value later on to count blue, red and referee symbols, so a
        /// candidate keeps exactly one of these instances or NeutralGrey.
        /// </summary>
        private static readonly SKColor TeamBlue = new SKColor(31, 95, 255, 255);
        private static readonly SKColor TeamRed = new SKColor(228, 47, 52, 255);
        private static readonly SKColor RefYellow = new SKColor(255, 255, 0, 255);
        /// <summary>
        /// Given to candidates still left without a team after clustering, such as those without a
        /// usable histogram.
        /// </summary>
        private static readonly SKColor NeutralGrey = new SKColor(128, 128, 128, 255);
        public CoachBoardOptionsDialogViewModel(DrawViewModel viewModel)
        {
            this.viewModel = viewModel;

            // Closes whatever modal dialog the drawing view model has open.
            CloseDialogCommand = new RelayCommand<object>((o) =>
            {
                ViewModel.CloseAnyModalDialogIfOpened();
            }, (o) =>
            {
                return ViewModel.IsInEditMode;
            });

            // Runs the full create-and-open flow in NewCoachBoardProject.
            NewCoachBoardProjectCommand = new RelayCommand<object>((o) =>
            {
                NewCoachBoardProject();
            }, (o) =>
            {
                return ViewModel.IsInEditMode;
            });

            // Closes this dialog first, then opens the coach board window in its project list mode
            // (the constructor overload that takes a boolean).
            ShowCoachBoardProjectsCommand = new RelayCommand<object>((o) =>
            {
                CloseDialogCommand.Execute(this);
                WndCoachBoard = new WndCoachBoard(this, true);
                WndCoachBoard?.Show();
            }, (o) =>
            {
                return ViewModel.IsInEditMode;
            });
        }

        /// <summary>
        /// async void, so callers cannot await it, and an exception escaping outside the inner try
        /// block is not returned to the command. Order: close dialog, build training, auto-place
        /// players, render the field image, save, and only then open the window with the saved
        /// training.
        /// </summary>
        public async void NewCoachBoardProject()
        {
            VideoAnalyserApplication.LogToRemote("DrawView.NewCoachBoardProjectCommand", string.Empty);
            CloseDialogCommand.Execute(this);
            var drawVm = ViewModel;
            // The repository forwards its log messages to the drawing view model's logger.
            TrainingRepository repository = new TrainingRepository((x) => {
                viewModel.Logger.LogInfo(x);
            });
            if (repository != null)
            {
                // Sport source priority: the terrain type of the current field mapper, then the
                // DefaultSportType setting, then Football. For example, a terrain "X_Basketball"
                // gives the label for "SportBasketball".
                var sportByTerrain = SportForTerrain(drawVm?.CurrentVideoAction?.FieldMapper?.Type);
                var sportLabel = string.Empty;
                if (!string.IsNullOrEmpty(sportByTerrain))
                {
                    sportLabel = Labels.GetLabel("Sport" + sportByTerrain);
                }
                else if (!string.IsNullOrEmpty(AppSettings.Get("DefaultSportType")))
                {
                    sportLabel = Labels.GetLabel("Sport" + AppSettings.Get("DefaultSportType"));
                }
                else
                {
                    sportLabel = Labels.GetLabel("SportFootball");
                }

                // A label that is not among the localized Sports labels (for example an unknown
                // DefaultSportType) falls back to Football, so the IndexOf below never yields -1.
                if (LoadSports().IndexOf(sportLabel) < 0)
                {
                    sportLabel = Labels.GetLabel("SportFootball");
                }

                var training = DBTraining.CreateNew();
                training.Sport = sportLabel;
                // SportIndex is the position in the Sports enum order, e.g. Football → "0",
                // Basketball → "1"; FieldLines appends "0", giving "00" or "10".
                training.SportIndex = LoadSports().IndexOf(training.Sport).ToString();
                training.FieldLines = training.SportIndex + "0";

                // Only football gets the grass design; other sports keep whatever background
                // CreateNew set, and a default is applied later if the background group is
                // invalid.
                if (sportLabel == Labels.GetLabel("SportFootball"))
                {
                    training.SetBackground("design", "grass");
                }

                training.Title = viewModel.Analysis.Title + " - Coach Board";
                training.CreationDate = DateTime.Now;
                training.ModifiedDate = DateTime.Now;
                // Text fields are set to empty strings, not left as they come from CreateNew.
                training.Space = "";
                training.Equipment = "";
                training.Description = "";
                training.Duration = "";
                training.Finishing = "";
                training.Intensity = "";
                training.Introduction = "";
                training.Players = "";
                training.MainPart = "";
                training.TrainingObjectives = "";

                // Any exception during auto placement is only logged, so a training is still saved
                // and opened, just without auto-placed symbols.
                try
                {
                    // Auto placement needs a detection control, a field mapper with a temporal
                    // point mapper and a known video size; otherwise the training is created
                    // empty.
                    if (drawVm?.DCC != null && drawVm.CurrentVideoAction?.FieldMapper != null && drawVm.CurrentVideoAction.FieldMapper.TemporalPointMapper != null && drawVm.CurrentVideoSize.X > 0 && drawVm.CurrentVideoSize.Y > 0)
                    {
                        var fieldMapper = drawVm.CurrentVideoAction.FieldMapper;
                        var mapper = fieldMapper.TemporalPointMapper;
                        double currentTimeMs = drawVm.CurrentVideoTime;
                        // With no mapping at the current time, the user is told to run field
                        // mapping, but execution continues; the ExistsAtTime test in the placement
                        // condition below then prevents any symbol from being added.
                        if (!mapper.ExistsAtTime(currentTimeMs, true))
                        {
                            viewModel.Logger.LogInfo("AddNewTraining: auto-place skipped (field mapping not available at current time).");
                            await ViewModel.DialogService.ShowOkMessageBox("Auto placement skipped", "Field mapping is missing for the current frame/time. Please run Field Mapping (AutoMapping) first, then try Add new training again.");
                        }

                        // Detections are read on the UI thread; a null result becomes an empty
                        // list, so the count logged below is 0, not an error.
                        List<(int X1, int Y1, int X2, int Y2)> detections = await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            return drawVm.DCC.GetOneShotDetections() ?? new List<(int X1, int Y1, int X2, int Y2)>();
                        });
                        viewModel.Logger.LogInfo($"AddNewTraining: detected boxes on current frame = {detections?.Count ?? 0}");

                        // The decoded frame size is preferred, because detection boxes are in
                        // frame pixels; the reported video size is used only if no frame is
                        // available.
                        double videoWidth = drawVm.DCC?.VideoFrameAsSkia?.Width ?? 0;
                        double videoHeight = drawVm.DCC?.VideoFrameAsSkia?.Height ?? 0;
                        if (videoWidth <= 0 || videoHeight <= 0)
                        {
                            videoWidth = drawVm.CurrentVideoSize.X;
                            videoHeight = drawVm.CurrentVideoSize.Y;
                        }

                        // Field size in the mapper's units (meters, per the log text), used to
                        // normalize mapped points to 0..1.
                        float fieldWidth = (float)fieldMapper.Width;
                        float fieldHeight = (float)fieldMapper.Height;
                        float sportOffset = 0f;
                        float sportOffsetY = 0f;
                        // Sport offsets shift mapped coordinates before normalization; if the
                        // terrain implementation cannot be resolved, zero offsets are used.
                        try
                        {
                            var ti = FieldMappingTerrainPreviewControl.GetTerrainImplementation(fieldMapper.Type);
                            sportOffset = (float)ti.Offset;
                            sportOffsetY = (float)ti.OffsetY;
                        }
                        catch
                        {
                            sportOffset = 0f;
                            sportOffsetY = 0f;
                        }

                        // Placement only runs with at least one detection, a mapping at the
                        // current time and a non-degenerate field; the thresholds avoid division
                        // by a near-zero field size.
                        if (detections != null && detections.Count > 0 && mapper.ExistsAtTime(currentTimeMs, true) && fieldWidth > 0.0001f && fieldHeight > 0.0001f)
                        {
                            // SetBackground() may already have created a tactical board; reuse it.
                            if (training.TacticalBoards == null || training.TacticalBoards.Count == 0)
                            {
                                training.TacticalBoards.Add(DBTraining.CreateTacticalBoard(training));
                            }
                            // All auto symbols go onto the first tactical board.
                            var tacticalBoard = training.TacticalBoards[0];

                            // Mapped terrain coordinates (meters, shifted by the sport offset) are
                            // normalized over the field size to get the board position.
                            var candidates = new List<AutoMappedPlayerCandidate>();
                            // The frame may be null here; TryExtractJerseyColorHistogramFeature
                            // then returns false, and every candidate stays without a histogram.
                            var frame = drawVm.DCC?.VideoFrameAsSkia;
                            int mappedPoints = 0;
                            int clampedPoints = 0;
                            int rejectedOutside = 0;
                            int rejectedMapping = 0;
                            int rejectedWeakAffirmation = 0;
                            // Points are accepted as on the terrain within 1.5% of the field size
                            // beyond each edge; the final position may be clamped a little wider,
                            // to 3%.
                            const float minNormalized = -0.015f;
                            const float maxNormalized = 1.015f;
                            const float pointClampMinNormalized = -0.03f;
                            const float pointClampMaxNormalized = 1.03f;

                            foreach ((int X1, int Y1, int X2, int Y2) in detections)
                            {
                                // Box corners are clamped into the frame, so a box partly outside
                                // still gives points inside the image.
                                double x1 = Math.Clamp(X1, 0, Math.Max(0, videoWidth - 1));
                                double y1 = Math.Clamp(Y1, 0, Math.Max(0, videoHeight - 1));
                                double x2 = Math.Clamp(X2, 0, Math.Max(0, videoWidth - 1));
                                double y2 = Math.Clamp(Y2, 0, Math.Max(0, videoHeight - 1));
                                // Boxes that collapse to zero or negative size after clamping are
                                // dropped without being counted in any rejection counter.
                                if (x2 <= x1 || y2 <= y1)
                                {
                                    continue;
                                }

                                double boxWidth = x2 - x1;
                                double boxHeight = y2 - y1;
                                double centerX = (x1 + x2) * 0.5;

                                // Six reference points near the feet (5% and 15% above the bottom edge,
                                // at the center and 10% of the box width to either side) are mapped onto
                                // the terrain. A box is accepted only when at least four points map, at
                                // least four land inside the terrain domain and the center column hits it.
                                const double touchpointAnchorUpOffsetMultiplier = 0.15;
                                const int requiredReferenceSupport = 4;

                                // Example: box (100,200)-(140,300) in 1920x1080 gives width 40,
                                // height 100, center 120, feet rows 295 and 285, and columns 116,
                                // 120 and 124.
                                double bottomEdgeY = Math.Clamp(y2 - 0.05 * boxHeight, 0, Math.Max(0, videoHeight - 1));
                                double anchorYAtTouchpoint = Math.Clamp(y2 - touchpointAnchorUpOffsetMultiplier * boxHeight, 0, Math.Max(0, videoHeight - 1));
                                double touchpointX = centerX;
                                double leftEdgeX = Math.Clamp(centerX - 0.1 * boxWidth, 0, Math.Max(0, videoWidth - 1));
                                double rightEdgeX = Math.Clamp(centerX + 0.1 * boxWidth, 0, Math.Max(0, videoWidth - 1));

                                int validSupport = 0;
                                int inDomainSupport = 0;
                                int touchpointHitCount = 0;
                                float sumX = 0f;
                                float sumY = 0f;

                                // Two rows times three columns give six reference points; at most
                                // two of them lie on the center column.
                                double[] referenceYs = new[] { bottomEdgeY, anchorYAtTouchpoint };
                                double[] referenceXs = new[] { leftEdgeX, touchpointX, rightEdgeX };
                                foreach (double referenceY in referenceYs)
                                {
                                    foreach (double referenceX in referenceXs)
                                    {
                                        // The mapper takes image coordinates normalized to 0..1,
                                        // e.g. 120/1920 = 0.0625.
                                        double xNorm = referenceX / videoWidth;
                                        double yNorm = referenceY / videoHeight;
                                        ((double transformedX, double transformedY), bool mapped) = mapper.TransformPoint((xNorm, yNorm), currentTimeMs);

                                        // Points the mapper cannot transform at this time do not
                                        // count toward any support.
                                        if (!mapped)
                                        {
                                            continue;
                                        }

                                        validSupport++;
                                        mappedPoints++;

                                        // Example: transformedX 57.5 with offset 5 and field width
                                        // 105 gives (57.5 - 5) / 105 = 0.5.
                                        float ix = (float)((transformedX - sportOffset) / fieldWidth);
                                        float iy = (float)((transformedY - sportOffsetY) / fieldHeight);

                                        bool pointInTerrainDomain =
                                            ix >= minNormalized &&
                                            ix <= maxNormalized &&
                                            iy >= minNormalized &&
                                            iy <= maxNormalized;

                                        if (pointInTerrainDomain)
                                        {
                                            inDomainSupport++;

                                            // Identifies the center column by coordinate; if a
                                            // side column is clamped onto the center value, it
                                            // also counts as a center hit.
                                            if (Math.Abs(referenceX - touchpointX) < 0.0001)
                                            {
                                                touchpointHitCount++;
                                            }

                                            sumX += ix;
                                            sumY += iy;
                                        }
                                    }
                                }

                                // Fewer than four of the six points mapped: counted as a mapping
                                // rejection.
                                if (validSupport < requiredReferenceSupport)
                                {
                                    rejectedMapping++;
                                    continue;
                                }

                                const int outsideRejectMinimumSupport = 4;

                                // Fewer than four mapped points inside the tolerance domain: the
                                // player is treated as off the terrain.
                                if (inDomainSupport < outsideRejectMinimumSupport)
                                {
                                    rejectedOutside++;
                                    continue;
                                }

                                // Neither center point landed on the terrain, so side points alone
                                // cannot place the player.
                                if (touchpointHitCount < 1)
                                {
                                    rejectedWeakAffirmation++;
                                    continue;
                                }

                                // The position is the mean of only the in-domain points, so points
                                // that mapped far off the terrain do not pull the average;
                                // inDomainSupport is at least 4 here, so there is no division by
                                // zero.
                                float avgX = sumX / inDomainSupport;
                                float avgY = sumY / inDomainSupport;

                                // Clamping only happens when the average lies between the 1.5% and
                                // 3% margins, e.g. an average of 1.02 stays 1.02 while 1.05
                                // becomes 1.03; any clamp is counted.
                                float clampedX = Math.Clamp(avgX, pointClampMinNormalized, pointClampMaxNormalized);
                                float clampedY = Math.Clamp(avgY, pointClampMinNormalized, pointClampMaxNormalized);
                                if (clampedX != avgX || clampedY != avgY)
                                {
                                    clampedPoints++;
                                }

                                var position = new SKPoint(clampedX, clampedY);

                                // Empty TeamColor marks the candidate as unassigned for
                                // AssignCoachBoardTeamColors and the grey fallback below.
                                var candidate = new AutoMappedPlayerCandidate
                                {
                                    PositionNormalized = position,
                                    TeamColor = SKColors.Empty,
                                    HasColorHistogram = false,
                                };

                                // The histogram is taken from the clamped detection box; a
                                // candidate without one is still placed but cannot join team
                                // clustering.
                                if (TryExtractJerseyColorHistogramFeature(
                                    frame,
                                    (int)x1, (int)y1,
                                    (int)x2, (int)y2,
                                    out float[] jerseyHistogram,
                                    out float histogramConfidence))
                                {
                                    candidate.HasColorHistogram = true;
                                    candidate.ColorHistogram = jerseyHistogram;
                                    candidate.HistogramConfidence = histogramConfidence;
                                }

                                candidates.Add(candidate);
                            }

                            // Sets TeamColor in place on the candidate objects; the field size is
                            // used only for the goalkeeper distance in meters.
                            AssignCoachBoardTeamColors(candidates, fieldWidth, fieldHeight);

                            int blueDesigned = 0;
                            int redDesigned = 0;
                            int refDesigned = 0;
                            int greyDesigned = 0;

                            // Candidates that clustering left unassigned become grey before their
                            // symbol is created.
                            foreach (var candidate in candidates)
                            {
                                if (candidate.TeamColor == SKColors.Empty)
                                {
                                    candidate.TeamColor = NeutralGrey;
                                    greyDesigned++;
                                }

                                // The position is still normalized to the field here; it is
                                // remapped to the field image later if that image is rendered.
                                tacticalBoard.DrawingElements.Add(CreateAutoPlayerSymbol(candidate.PositionNormalized, candidate.TeamColor));

                                // Counts rely on value equality with the static colors; grey was
                                // already counted above.
                                if (candidate.TeamColor == TeamBlue) blueDesigned++;
                                else if (candidate.TeamColor == TeamRed) redDesigned++;
                                else if (candidate.TeamColor == RefYellow) refDesigned++;
                            }

                            viewModel.Logger.LogInfo($"AddNewTraining: auto-placed {candidates.Count} player symbols.");
                            // A single diagnostic line summarizing rejection counters, team
                            // counts, video and control sizes and the sport offset.
                            viewModel.Logger.LogInfo($"AddNewTraining: mappedPoints={mappedPoints}, rejectedOutside={rejectedOutside}, rejectedMapping={rejectedMapping}, rejectedWeakAffirmation={rejectedWeakAffirmation}, clamped={clampedPoints}, blue={blueDesigned}, red={redDesigned}, refYellow={refDesigned}, grey={greyDesigned}, video={videoWidth:0}x{videoHeight:0}, bounds={drawVm.DCC.Bounds.Width:0.##}x{drawVm.DCC.Bounds.Height:0.##}, offset={sportOffset:0.###}m");
                        }
                    }
                }
                catch (Exception autoPlaceException)
                {
                    viewModel.Logger.LogInfo("AddNewTraining: auto-place failed: " + autoPlaceException);
                }

                // The field image is rendered whenever a field mapper exists, even if auto
                // placement was skipped or failed.
                if (drawVm?.CurrentVideoAction?.FieldMapper != null)
                {
                    var fieldMapper = drawVm.CurrentVideoAction.FieldMapper;
                    // The file name derives from the training id, so it must run after
                    // DBTraining.CreateNew has set the id.
                    string autoFieldPath = CreateAutoFieldImagePath(training.Id);
                    if (TryRenderAutoFieldToPng(fieldMapper.Type, (float)fieldMapper.Width, (float)fieldMapper.Height, autoFieldPath))
                    {
                        string base64 = TryReadFileBase64(autoFieldPath);
                        training.FieldLines = "custom";
                        // The image is stored inline as Base64; only if reading the file back
                        // fails is the file path stored instead.
                        training.FieldCustomImage = string.IsNullOrEmpty(base64) ? autoFieldPath : base64;
                        training.FieldMapped = true;
                        // The background is reset to default, because the custom field image
                        // supplies the lines, replacing the grass design set earlier.
                        training.SetBackground("design", "default");
                        // Player positions are moved from normalized field space into the
                        // normalized space of the rendered field image.
                        RemapAutoPlayerPositionsToFieldImage(training, fieldMapper.Type, (float)fieldMapper.Width, (float)fieldMapper.Height);
                        viewModel.Logger.LogInfo("AddNewTraining: auto field image written to '" + autoFieldPath + "'.");
                    }
                }

                // Guarantees a usable background group before the training is saved.
                if (!training.HasValidBackgroundGroup())
                {
                    training.SetBackground("design", "default");
                }

                // The training is added and saved before the window is created, so CommonViewModel
                // works with a persisted training; the Save flag comes from a licence feature.
                await repository.AddOrUpdate(training);
                await repository.Save(VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("CoachBoardPRO_SaveAllAnimatedFrames"));

                // A fresh dialog service shares the view holder and dialog container of the
                // drawing view model's service, so the coach board's dialogs show in the same
                // place.
                var dialogService = new DialogService();
                dialogService.SetViewHolder(viewModel.DialogService.GetViewHolder());
                dialogService.SetDialogContainer(viewModel.DialogService.GetDialogContainer());
                // An expired licence gives the coach board an empty feature list.
                IEnumerable<string> productFeatureList = !VideoAnalyserApplication.UserBaseManager.IsLicenceExpired
                    ? VideoAnalyserApplication.UserBaseManager.ProductFeatureList
                    : Array.Empty<string>();
                // The callback passed to CommonViewModel navigates the main view back.
                var corm = new CommonViewModel(training, false, repository, () => {
                    viewModel.NavigationService.GoBack();
                }, dialogService, productFeatureList, true, false);
                WndCoachBoard = new WndCoachBoard(this, corm);

                WndCoachBoard?.Show();
            }
        }

        /// <summary>
        /// Maps a terrain type name to a Sports member name, or null if unrecognized: exact names
        /// for Football, Futsal and Handball, suffix or prefix matches for the others. For example
        /// "IceHockey_X" → "IceHockey", "FlagFootball_X" → "AmericanFootball". Ordinal comparisons
        /// make the match case-sensitive.
        /// </summary>
        public static string SportForTerrain(string terrainType)
        {
            if (string.IsNullOrEmpty(terrainType))
                return null;
            if (terrainType == "Football")
                return "Football";
            if (terrainType.EndsWith("_Basketball", StringComparison.Ordinal))
                return "Basketball";
            if (terrainType == "Futsal")
                return "Futsal";
            if (terrainType == "Handball")
                return "Handball";
            if (terrainType.StartsWith("IceHockey", StringComparison.Ordinal))
                return "IceHockey";
            if (terrainType.EndsWith("_American_Football", StringComparison.Ordinal) || terrainType.StartsWith("FlagFootball", StringComparison.Ordinal))
                return "AmericanFootball";
            return null;
        }

        /// <summary>
        /// Returns the localized labels of all Sports members in declaration order;
        /// NewCoachBoardProject uses list indices as SportIndex, so the order matters.
        /// </summary>
        private static List<string> LoadSports()
        {
            var sports = new List<string>();
            foreach(var sport in Enum.GetValues(typeof(Sports)))
            {
                sports.Add(Labels.GetLabel("Sport" + sport.ToString()));
            }
            return sports;
        }

        /// <summary>
        /// Builds a player symbol with the given normalized position and team color; Size 0.025 is
        /// in the same normalized units as the position, with white background and fill, and empty
        /// number and text.
        /// </summary>
        private static DBDrawingElement CreateAutoPlayerSymbol(SKPoint positionNormalized, SKColor teamColor)
        {
            var symbol = DBDrawingElement.CreateNew();
            symbol.Type = "PlayerSymbol";
            symbol.SetPoint("Position", positionNormalized);
            symbol.SetPoint("Size", new SKPoint(0.025f, 0.025f));
            symbol.SetColor("Color", teamColor);
            symbol.SetColor("BackgroundColor", new SKColor(255, 255, 255, 255));
            symbol.SetColor("FillColor", new SKColor(255, 255, 255, 255));
            symbol.SetValue("PlayerDesign", string.Empty);
            symbol.SetValue("FontSize", 18d);
            symbol.SetValue("Number", 0d);
            symbol.SetValue("PlayerNumber", string.Empty);
            symbol.SetValue("Text", string.Empty);
            symbol.SetValue("Pulsate", string.Empty);
            return symbol;
        }

        /// <summary>
        /// Two-cluster jersey assignment.
        ///
        /// Steps:
        ///   1) Two-team split of the jersey histograms into blue/red.
        ///   2) Goalkeeper detection: the outlier closest to the left goal becomes blue,
        ///      the outlier closest to the right goal becomes red.
        ///   3) Referee detection: of the remaining outliers, the one most distant from
        ///      its cluster centroid is painted with the referee color.
        /// </summary>
        private static void AssignCoachBoardTeamColors(
            List<AutoMappedPlayerCandidate> players,
            float fieldWidthMeters,
            float fieldHeightMeters)
        {
            // No candidates: nothing is changed.
            if (players == null || players.Count == 0)
            {
                return;
            }

            // Only candidates with a non-empty histogram take part in clustering; the others keep
            // their empty color unless later chosen as outliers.
            var validIndices = new List<int>();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].HasColorHistogram && players[i].ColorHistogram != null && players[i].ColorHistogram.Length > 0)
                {
                    validIndices.Add(i);
                }
            }

            // float.MaxValue marks "no assigned distance"; these entries are left out of the mean
            // below, but they do pass the outlier threshold.
            float[] assignmentDistanceByPlayer = new float[players.Count];
            for (int i = 0; i < assignmentDistanceByPlayer.Length; i++)
            {
                assignmentDistanceByPlayer[i] = float.MaxValue;
            }

            // With fewer than two histograms no clustering happens, and no candidate gets a team
            // color from clustering.
            if (validIndices.Count >= 2)
            {
                // Seeds are drawn preferably from confident histograms (confidence at least 0.3);
                // if fewer than two qualify, all valid indices are appended, which may repeat
                // indices already in the list.
                var seedCandidates = new List<int>();
                for (int i = 0; i < validIndices.Count; i++)
                {
                    if (players[validIndices[i]].HistogramConfidence >= 0.3f)
                    {
                        seedCandidates.Add(validIndices[i]);
                    }
                }
                if (seedCandidates.Count < 2)
                {
                    seedCandidates.AddRange(validIndices);
                }

                // The farthest pair of histograms (squared distance) becomes the two initial
                // centroids; seedA and seedB are positions in seedCandidates, not player indices.
                int seedA = 0;
                int seedB = 1;
                float bestSeedDist = -1f;
                for (int i = 0; i < seedCandidates.Count; i++)
                {
                    for (int j = i + 1; j < seedCandidates.Count; j++)
                    {
                        float d = HistogramDistanceSq(players[seedCandidates[i]].ColorHistogram, players[seedCandidates[j]].ColorHistogram);
                        if (d > bestSeedDist)
                        {
                            bestSeedDist = d;
                            seedA = i;
                            seedB = j;
                        }
                    }
                }

                // Clones keep the players' own histograms unchanged when the centroids are
                // updated.
                float[] centroidA = (float[])players[seedCandidates[seedA]].ColorHistogram.Clone();
                float[] centroidB = (float[])players[seedCandidates[seedB]].ColorHistogram.Clone();
                var assignments = new int[validIndices.Count];

                // A fixed eight rounds of weighted two-means; there is no convergence test.
                for (int iteration = 0; iteration < 8; iteration++)
                {
                    int countA = 0;
                    int countB = 0;
                    float weightA = 0f;
                    float weightB = 0f;
                    float[] sumA = new float[centroidA.Length];
                    float[] sumB = new float[centroidB.Length];

                    for (int i = 0; i < validIndices.Count; i++)
                    {
                        float[] hist = players[validIndices[i]].ColorHistogram;
                        float dA = HistogramDistanceSq(hist, centroidA);
                        float dB = HistogramDistanceSq(hist, centroidB);
                        // Ties go to cluster A.
                        int cluster = dA <= dB ? 0 : 1;
                        assignments[i] = cluster;

                        // Confidence weights each histogram in the centroid, clamped to 0.2..1 so
                        // low-confidence players still count a little.
                        float weight = Math.Clamp(players[validIndices[i]].HistogramConfidence, 0.2f, 1f);
                        if (cluster == 0)
                        {
                            countA++;
                            weightA += weight;
                            for (int j = 0; j < sumA.Length; j++)
                            {
                                sumA[j] += weight * hist[j];
                            }
                        }
                        else
                        {
                            countB++;
                            weightB += weight;
                            for (int j = 0; j < sumB.Length; j++)
                            {
                                sumB[j] += weight * hist[j];
                            }
                        }
                    }

                    // A cluster that received no member keeps its previous centroid instead of
                    // becoming zero.
                    if (countA > 0 && weightA > 0f)
                    {
                        for (int j = 0; j < centroidA.Length; j++)
                        {
                            centroidA[j] = sumA[j] / weightA;
                        }
                        // Renormalizing keeps each centroid summing to 1, matching the normalized
                        // player histograms.
                        NormalizeHistogramInPlace(centroidA);
                    }
                    if (countB > 0 && weightB > 0f)
                    {
                        for (int j = 0; j < centroidB.Length; j++)
                        {
                            centroidB[j] = sumB[j] / weightB;
                        }
                        NormalizeHistogramInPlace(centroidB);
                    }
                }

                // One-hot a*b* histograms of the two team colors decide which cluster is drawn
                // blue, so the labels follow jersey color when they can.
                float[] blueRef = BuildReferenceColorHistogram(TeamBlue, centroidA.Length);
                float[] redRef = BuildReferenceColorHistogram(TeamRed, centroidA.Length);
                float mapBlueOption = HistogramDistanceSq(centroidA, blueRef) + HistogramDistanceSq(centroidB, redRef);
                float mapRedOption = HistogramDistanceSq(centroidA, redRef) + HistogramDistanceSq(centroidB, blueRef);
                // Picks the cluster-to-color pairing with the smaller total distance; on a tie
                // cluster A is blue.
                bool clusterAIsBlue = mapBlueOption <= mapRedOption;

                for (int i = 0; i < validIndices.Count; i++)
                {
                    bool isClusterA = assignments[i] == 0;
                    bool useBlue = isClusterA ? clusterAIsBlue : !clusterAIsBlue;
                    players[validIndices[i]].TeamColor = useBlue ? TeamBlue : TeamRed;

                    float[] hist = players[validIndices[i]].ColorHistogram;
                    float toA = HistogramDistanceSq(hist, centroidA);
                    float toB = HistogramDistanceSq(hist, centroidB);
                    // The distance to the nearer final centroid measures how well the player fits
                    // either team; it is the basis of outlier detection.
                    float assignedDist = Math.Min(toA, toB);
                    assignmentDistanceByPlayer[validIndices[i]] = assignedDist;
                }
            }

            float distSum = 0f;
            int distCount = 0;
            for (int i = 0; i < players.Count; i++)
            {
                if (assignmentDistanceByPlayer[i] < float.MaxValue)
                {
                    distSum += assignmentDistanceByPlayer[i];
                    distCount++;
                }
            }

            // Outlier threshold: player is "outlier" when its nearest-cluster histogram
            // distance is well above the mean assigned distance.
            float meanAssignedDist = distCount > 0 ? (distSum / distCount) : 0.015f;
            // Example: mean 0.03 gives threshold max(0.084, 0.06) = 0.084; mean 0.01 gives 0.06.
            // Without any assigned distance the threshold is 0.09.
            float outlierDistanceMin = distCount > 0 ? Math.Max(meanAssignedDist * 2.8f, 0.06f) : 0.09f;

            const float OutlierMinConfidence = 0.35f;
            const float GoalkeeperMaxDistanceMeters = 7f;

            // An outlier needs a histogram, confidence at least 0.35 and a distance above the
            // threshold; a confident histogram that was never clustered has float.MaxValue and
            // always qualifies.
            var outlierCandidates = new List<(int Index, float Dist)>();
            for (int i = 0; i < players.Count; i++)
            {
                if (!players[i].HasColorHistogram) continue;
                if (players[i].HistogramConfidence < OutlierMinConfidence) continue;
                if (assignmentDistanceByPlayer[i] <= outlierDistanceMin) continue;
                outlierCandidates.Add((i, assignmentDistanceByPlayer[i]));
            }

            // The left goal at normalized (0, 0.5): the nearest outlier within 7 m is recolored
            // blue, overriding its cluster color.
            int goalkeeperIndex = SelectGoalkeeperCandidate(
                outlierCandidates, players, fieldWidthMeters, fieldHeightMeters,
                goalX: 0f, goalY: 0.5f, GoalkeeperMaxDistanceMeters);

            if (goalkeeperIndex >= 0)
            {
                players[goalkeeperIndex].TeamColor = TeamBlue;
            }

            int goalkeeperRedIndex = SelectGoalkeeperCandidate(
                outlierCandidates, players, fieldWidthMeters, fieldHeightMeters,
                goalX: 1f, goalY: 0.5f, GoalkeeperMaxDistanceMeters);

            // The right goal is processed the same way for red, but one candidate closest to both
            // goals keeps the blue color.
            if (goalkeeperRedIndex >= 0 && goalkeeperRedIndex != goalkeeperIndex)
            {
                players[goalkeeperRedIndex].TeamColor = TeamRed;
            }

            // Referee: the remaining outlier farthest from its cluster.
            var refereeCandidates = new List<(int Index, float Dist)>();
            for (int i = 0; i < outlierCandidates.Count; i++)
            {
                int index = outlierCandidates[i].Index;
                if (index != goalkeeperIndex && index != goalkeeperRedIndex)
                {
                    refereeCandidates.Add(outlierCandidates[i]);
                }
            }
            // Sorts by distance in descending order, so the worst-fitting remaining outlier comes
            // first.
            refereeCandidates.Sort((a, b) => b.Dist.CompareTo(a.Dist));

            // At most one referee is colored.
            int referenceCount = System.Math.Min(1, refereeCandidates.Count);
            for (int i = 0; i < referenceCount; i++)
            {
                players[refereeCandidates[i].Index].TeamColor = RefYellow;
            }
        }

        /// <summary>
        /// Sum of squared bin differences; null, empty or mismatched lengths return float.MaxValue,
        /// which counts as infinitely far in every comparison above.
        /// </summary>
        private static float HistogramDistanceSq(float[] h0, float[] h1)
        {
            if (h0 == null || h1 == null || h0.Length == 0 || h0.Length != h1.Length)
            {
                return float.MaxValue;
            }

            float sum = 0f;
            for (int i = 0; i < h0.Length; i++)
            {
                float d = h0[i] - h1[i];
                sum += d * d;
            }

            return sum;
        }

        /// <summary>
        /// Picks the outlier that sits closest to the given goal (in normalized field
        /// coordinates). Returns -1 when no outlier lies within the distance limit.
        /// </summary>
        /// <param name="maximumDistanceMeters">Ceiling on the distance in meters from the goal.</param>
        private static int SelectGoalkeeperCandidate(
            List<(int Index, float Dist)> outlierCandidates,
            List<AutoMappedPlayerCandidate> players,
            float fieldWidthMeters,
            float fieldHeightMeters,
            float goalX,
            float goalY,
            float maximumDistanceMeters)
        {
            // Returns -1 on empty input, so the caller skips recoloring.
            if (outlierCandidates == null || outlierCandidates.Count == 0 || players == null || players.Count == 0)
            {
                return -1;
            }

            // Positions are normalized to the field size; fall back to 105x68 m when no size is known.
            float pitchWidth = fieldWidthMeters > 1f ? fieldWidthMeters : 105f;
            // The size fallback applies separately to width and height, each only when that
            // dimension is at most 1.
            float pitchHeight = fieldHeightMeters > 1f ? fieldHeightMeters : 68f;

            int winner = -1;
            float winnerDist = float.MaxValue;
            for (int k = 0; k < outlierCandidates.Count; k++)
            {
                int idx = outlierCandidates[k].Index;
                if (idx < 0 || idx >= players.Count)
                {
                    continue;
                }

                SKPoint posN = players[idx].PositionNormalized;
                // Example: on a 105x68 field, position (0.05, 0.5) against goal (0, 0.5) gives dx
                // 5.25 m, dy 0, distance 5.25 m, within a 7 m limit.
                float dx = (posN.X - goalX) * pitchWidth;
                float dy = (posN.Y - goalY) * pitchHeight;
                float dist = MathF.Sqrt(dx * dx + dy * dy);

                if (dist > maximumDistanceMeters)
                {
                    continue;
                }
                // Strict less-than keeps the earlier candidate on equal distances.
                if (dist < winnerDist)
                {
                    winnerDist = dist;
                    winner = idx;
                }
            }
            return winner;
        }

        /// <summary>
        /// Returns an empty array unless histogramLength is a perfect square; an empty reference
        /// then gives float.MaxValue distances, and both color pairings tie.
        /// </summary>
        private static float[] BuildReferenceColorHistogram(SKColor color, int histogramLength)
        {
            if (histogramLength <= 0)
            {
                return Array.Empty<float>();
            }

            // For the 144-bin jersey histograms, bins is 12.
            int bins = (int)Math.Round(Math.Sqrt(histogramLength));
            if (bins <= 0 || bins * bins != histogramLength)
            {
                return Array.Empty<float>();
            }

            // Only a* and b* are used; lightness is discarded, matching how jersey pixels are
            // binned.
            RGBToLab(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, out _, out double aStar, out double bStar);
            int aBin = ToHistogramBin((float)aStar, -128f, 128f, bins);
            int bBin = ToHistogramBin((float)bStar, -128f, 128f, bins);

            float[] reference = new float[histogramLength];
            // Row index is the a* bin, column the b* bin, the same layout as in
            // TryExtractJerseyColorHistogramFeature.
            reference[aBin * bins + bBin] = 1f;
            return reference;
        }

        /// <summary>
        /// Scales the bins to sum 1 in place.
        /// </summary>
        private static void NormalizeHistogramInPlace(float[] histogram)
        {
            if (histogram == null || histogram.Length == 0)
            {
                return;
            }

            double sum = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                sum += histogram[i];
            }

            // A histogram whose sum is effectively zero is left unchanged, avoiding a division by
            // zero.
            if (sum <= 1e-8)
            {
                return;
            }

            float invSum = (float)(1.0 / sum);
            for (int i = 0; i < histogram.Length; i++)
            {
                histogram[i] *= invSum;
            }
        }

        /// <summary>
        /// Sum of the top-K bin weights. Useful for measuring how much mass a
        /// jersey feature places into a handful of bins (high for a solid
        /// jersey, low for a live-game pitch patch).
        /// </summary>
        private static float SumTopBins(float[] histogram, int topK)
        {
            // Example: [0.1, 0.4, 0.2] with topK 2 keeps [0.4, 0.2] and returns 0.6.
            if (histogram == null || histogram.Length == 0 || topK <= 0)
            {
                return 0f;
            }

            int count = Math.Min(topK, histogram.Length);
            // top stays sorted in descending order; a new value replaces the smallest entry and
            // bubbles up to its place.
            var top = new float[count];
            for (int i = 0; i < histogram.Length; i++)
            {
                float v = histogram[i];
                if (v <= top[count - 1]) continue;

                top[count - 1] = v;
                for (int j = count - 1; j > 0; j--)
                {
                    if (top[j] <= top[j - 1]) break;
                    float swap = top[j - 1];
                    top[j - 1] = top[j];
                    top[j] = swap;
                }
            }

            float sum = 0f;
            for (int i = 0; i < count; i++) sum += top[i];
            return sum;
        }

        /// <summary>
        /// Maps a value linearly into 0..bins-1, clamping values outside [min, max]. Example: a* 0
        /// with range -128..128 and 12 bins gives t 0.5, so bin 6; a* 128 gives bin 11.
        /// </summary>
        private static int ToHistogramBin(float value, float min, float max, int bins)
        {
            if (bins <= 1 || max <= min)
            {
                return 0;
            }

            float t = (value - min) / (max - min);
            if (t <= 0f)
            {
                return 0;
            }
            if (t >= 1f)
            {
                return bins - 1;
            }

            return Math.Clamp((int)(t * bins), 0, bins - 1);
        }

        /// <summary>
        /// Builds a 12x12 a*b* histogram from the torso band of a detection box and a confidence in
        /// 0..1; it returns false if there is no frame, the box is degenerate or too few pixels
        /// look like jersey color.
        /// </summary>
        private static bool TryExtractJerseyColorHistogramFeature(
            SKBitmap frame,
            int x1, int y1,
            int x2, int y2,
            out float[] histogram,
            out float confidence)
        {
            histogram = null;
            confidence = 0f;
            if (frame == null || frame.Width <= 0 || frame.Height <= 0)
            {
                return false;
            }

            // Coordinates are clamped to the frame, because GetPixel needs in-bounds positions.
            int clampedX1 = Math.Clamp(x1, 0, frame.Width - 1);
            int clampedX2 = Math.Clamp(x2, 0, frame.Width - 1);
            int clampedY1 = Math.Clamp(y1, 0, frame.Height - 1);
            int clampedY2 = Math.Clamp(y2, 0, frame.Height - 1);
            if (clampedX2 <= clampedX1 || clampedY2 <= clampedY1)
            {
                return false;
            }

            int boxHeight = clampedY2 - clampedY1;
            int torsoX1 = clampedX1;
            int torsoX2 = clampedX2;
            // The torso band runs from 18% to 50% of the box height over the full box width; for a
            // 100-pixel box that is rows y1+18 to y1+50.
            int torsoY1 = clampedY1 + (int)(0.18f * boxHeight);
            int torsoY2 = clampedY1 + (int)(0.50f * boxHeight);

            torsoX1 = Math.Clamp(torsoX1, 0, frame.Width - 1);
            torsoX2 = Math.Clamp(torsoX2, 0, frame.Width - 1);
            torsoY1 = Math.Clamp(torsoY1, 0, frame.Height - 1);
            torsoY2 = Math.Clamp(torsoY2, 0, frame.Height - 1);

            if (torsoX2 <= torsoX1 || torsoY2 <= torsoY1)
            {
                return false;
            }

            // Every second pixel in both directions is sampled, roughly a quarter of the band.
            const int stride = 2;
            int totalPixels = 0;
            int accepted = 0;
            const int AbHistogramSize = 12;
            var hist = new float[AbHistogramSize * AbHistogramSize];
            double chromaSum = 0.0;

            for (int y = torsoY1; y <= torsoY2; y += stride)
            {
                for (int x = torsoX1; x <= torsoX2; x += stride)
                {
                    // totalPixels counts every sampled pixel, including those rejected below, so
                    // coverage reflects the share of jersey-like pixels.
                    totalPixels++;
                    SKColor c = frame.GetPixel(x, y);
                    // Almost transparent pixels are skipped.
                    if (c.Alpha < 16)
                    {
                        continue;
                    }

                    SKColorToHSV(c, out float hue, out float sat, out float val);

                    // Darker than 12% value -> shadow: skip.
                    if (val < 0.12f)
                    {
                        continue;
                    }

                    // Near-neutral with a dark value: skip.
                    if (sat < 0.08f && val < 0.35f)
                    {
                        continue;
                    }

                    // Green grass: skip.
                    if (hue >= 70f && hue <= 170f && sat >= 0.18f)
                    {
                        continue;
                    }

                    // Lightness is dropped, so a shaded and a lit patch of the same kit color fall
                    // into the same bin.
                    RGBToLab(c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0, out _, out double a, out double b);
                    int aBin = ToHistogramBin((float)a, -128f, 128f, AbHistogramSize);
                    int bBin = ToHistogramBin((float)b, -128f, 128f, AbHistogramSize);
                    hist[aBin * AbHistogramSize + bBin] += 1f;
                    // Chroma, the distance from the neutral axis in the a*b* plane, is averaged
                    // later to score how colorful the kit is.
                    chromaSum += Math.Sqrt(a * a + b * b);
                    accepted++;
                }
            }

            if (totalPixels <= 0)
            {
                return false;
            }

            // Adaptive floor: about 18% of the sampled torso pixels, between 6 and 24 pixels.
            int minColorPixels = Math.Clamp((int)Math.Ceiling(totalPixels * 0.18), 6, 24);
            if (accepted < minColorPixels)
            {
                return false;
            }

            NormalizeHistogramInPlace(hist);

            // Coverage is 0 at an 18% accepted share and reaches 1 at 58%; e.g. 38% gives 0.5.
            float coverage = Math.Clamp((accepted / (float)totalPixels - 0.18f) / 0.40f, 0f, 1f);
            // A solid kit places most of its mass into a few bins, so the top-5 bin
            // mass rewards concentrated histograms over scattered scene patches.
            float topBinMass = SumTopBins(hist, 5);
            // Top-5 mass 0.20 scores 0 and 0.70 scores 1.
            float topBinScore = Math.Clamp((topBinMass - 0.20f) / 0.50f, 0f, 1f);
            float chromaMean = (float)(chromaSum / accepted);
            // Mean chroma 8 scores 0 and 36 scores 1.
            float saturationScore = Math.Clamp((chromaMean - 8f) / 28f, 0f, 1f);
            // Example: coverage 1, top-bin score 0.5 and saturation score 0.5 give 0.4 + 0.175 +
            // 0.125 = 0.7.
            confidence = 0.4f * coverage + 0.35f * topBinScore + 0.25f * saturationScore;

            histogram = hist;
            return true;
        }

        /// <summary>
        /// Standard RGB to HSV: hue in degrees 0..360, saturation and value in 0..1.
        /// </summary>
        private static void SKColorToHSV(SKColor c, out float hDeg, out float sat, out float val)
        {
            float r = c.Red / 255f;
            float g = c.Green / 255f;
            float b = c.Blue / 255f;

            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;

            val = max;
            sat = max <= 0f ? 0f : (delta / max);
            // For grey pixels (no channel spread) hue is set to 0, so they cannot match the green
            // hue band.
            if (delta <= 1e-5f)
            {
                hDeg = 0f;
                return;
            }

            if (max == r)
            {
                // When red is the maximum and blue exceeds green, the term is negative and is
                // wrapped into 0..360 below; e.g. (1, 0, 0.5) gives -30 → 330.
                hDeg = 60f * (((g - b) / delta) % 6f);
            }
            else if (max == g)
            {
                hDeg = 60f * (((b - r) / delta) + 2f);
            }
            else
            {
                hDeg = 60f * (((r - g) / delta) + 4f);
            }

            if (hDeg < 0f)
            {
                hDeg += 360f;
            }
        }

        /// <summary>
        /// Converts sRGB components in 0..1 to CIE L*a*b*: sRGB linearization, then the standard
        /// sRGB-to-XYZ matrix, then normalization to the D65 white point.
        /// </summary>
        private static void RGBToLab(double r, double g, double b, out double lStar, out double aStar, out double bStar)
        {
            static double ToLinear(double k)
            {
                // The standard sRGB transfer curve: a linear segment near black, a 2.4 power
                // elsewhere.
                return k <= 0.04045 ? k / 12.92 : Math.Pow((k + 0.055) / 1.055, 2.4);
            }

            // CIE Lab companding: a cube root above the threshold, a linear segment below it.
            static double F(double t)
            {
                return t > 0.008856
                    ? Math.Pow(t, 1.0 / 3.0)
                    : (7.787 * t) + (4.0 / 29.0);
            }

            r = ToLinear(r);
            g = ToLinear(g);
            b = ToLinear(b);

            double X = (0.4124564 * r + 0.3575761 * g + 0.1804375 * b);
            double Y = (0.2126729 * r + 0.7151522 * g + 0.0721750 * b);
            double Z = (0.0193339 * r + 0.1191920 * g + 0.9503041 * b);

            const double Xn = 0.95047;
            const double Yn = 1.00000;
            const double Zn = 1.08883;

            X /= Xn;
            Y /= Yn;
            Z /= Zn;

            double fx = F(X);
            double fy = F(Y);
            double fz = F(Z);

            // For neutral colors fx = fy = fz, so a* and b* are 0 and such pixels land in the
            // middle bins.
            lStar = 116.0 * fy - 16.0;
            aStar = 500.0 * (fx - fy);
            bStar = 200.0 * (fy - fz);
        }

        /// <summary>
        /// The path is built from the training id in a subfolder of the user temp directory,
        /// created if absent; a blank id is replaced by a new GUID in "N" format.
        /// </summary>
        private static string CreateAutoFieldImagePath(string trainingId)
        {
            string safeId = string.IsNullOrWhiteSpace(trainingId) ? Guid.NewGuid().ToString("N") : trainingId;
            string baseDir = Path.Combine(Path.GetTempPath(), "PelraRo", "CoachBoardAutoFields");
            Directory.CreateDirectory(baseDir);
            return Path.Combine(baseDir, "field_" + safeId + ".png");
        }

        /// <summary>
        /// Returns the file as Base64, or an empty string when the path is blank, the file is
        /// missing or empty, or reading throws.
        /// </summary>
        private static string TryReadFileBase64(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return string.Empty;
                }

                var bytes = File.ReadAllBytes(path);
                if (bytes == null || bytes.Length == 0)
                {
                    return string.Empty;
                }

                return Convert.ToBase64String(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Computes the scale and origin used to fit a field terrain (in meters) into the
        /// auto field image canvas.
        /// </summary>
        private static (float scale, float originX, float originY) ComputeAutoFieldFit(FieldMappingTerrainImplementation terrainImpl, float fieldWidth, float fieldHeight)
        {
            // Example with MetersToPreviewPixels 10, Offset 5, field 105x68: full size 1150x780
            // px; the available area is 2032x1136; scale = min(1.767, 1.456) = 1.456; originX ≈ 8
            // + (2032 - 1675) / 2 ≈ 186.6; originY = 8.
            float metersToPixels = terrainImpl.MetersToPreviewPixels;
            float fullWidth = (fieldWidth + 2f * (float)terrainImpl.Offset) * metersToPixels;
            float fullHeight = (fieldHeight + 2f * (float)terrainImpl.Offset) * metersToPixels;
            float availableWidth = Math.Max(1f, (float)AutoFieldCanvasWidth - 2f * AutoFieldInsetPx);
            float availableHeight = Math.Max(1f, (float)AutoFieldCanvasHeight - 2f * AutoFieldInsetPx);
            // Taking the smaller ratio keeps the aspect ratio and fits both dimensions; the
            // terrain is centered on the other axis.
            float scale = Math.Min(availableWidth / fullWidth, availableHeight / fullHeight);
            float originX = AutoFieldInsetPx + (availableWidth - fullWidth * scale) / 2f;
            float originY = AutoFieldInsetPx + (availableHeight - fullHeight * scale) / 2f;
            return (scale, originX, originY);
        }

        /// <summary>
        /// Converts each PlayerSymbol position from normalized field space to normalized image
        /// space: field meters, then preview pixels plus sport offset, then canvas pixels via the
        /// shared fit, then division by the canvas size. It must use the same fit as
        /// TryRenderAutoFieldToPng.
        /// </summary>
        private static void RemapAutoPlayerPositionsToFieldImage(DBTraining training, string fieldType, float fieldWidth, float fieldHeight)
        {
            var terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(fieldType);
            float metersToPixels = terrainImpl.MetersToPreviewPixels;
            var fit = ComputeAutoFieldFit(terrainImpl, fieldWidth, fieldHeight);
            float scale = fit.scale;
            float originX = fit.originX;
            float originY = fit.originY;
            // Offsets are turned into preview pixels here, because they are added after the
            // meters-to-pixels conversion below.
            float sportOffset = (float)terrainImpl.Offset * metersToPixels;
            float sportOffsetY = (float)terrainImpl.OffsetY * metersToPixels;

            // Nothing to remap without tactical boards.
            if (training.TacticalBoards == null)
            {
                return;
            }

            foreach (var tacticalBoard in training.TacticalBoards)
            {
                foreach (var element in tacticalBoard.DrawingElements)
                {
                    // Only player symbols are remapped; all other drawing elements keep their
                    // coordinates.
                    if (element.Type != "PlayerSymbol")
                    {
                        continue;
                    }

                    // Continuing the fit example with OffsetY 5: (0.5, 0.5) → (52.5, 34) m → (575,
                    // 390) px → (186.6 + 575 × 1.456) / 2048 ≈ 0.5 and (8 + 390 × 1.456) / 1152 ≈
                    // 0.5.
                    var posNorm = element.GetPointOrDefault("Position");
                    var posMeters = new SKPoint(posNorm.X * fieldWidth, posNorm.Y * fieldHeight);
                    var posPx = new SKPoint(sportOffset + posMeters.X * metersToPixels, sportOffsetY + posMeters.Y * metersToPixels);
                    float imgX = (originX + posPx.X * scale) / AutoFieldCanvasWidth;
                    float imgY = (originY + posPx.Y * scale) / AutoFieldCanvasHeight;
                    element.SetPoint("Position", new SKPoint(imgX, imgY));
                }
            }
        }

        /// <summary>
        /// Renders the terrain lines onto a transparent 2048x1152 canvas and writes it as PNG;
        /// returns false on a non-positive field size, a blank path or a path without a directory
        /// part.
        /// </summary>
        private static bool TryRenderAutoFieldToPng(string fieldType, float fieldWidth, float fieldHeight, string outputPath)
        {
            if (fieldWidth <= 0 || fieldHeight <= 0 || string.IsNullOrWhiteSpace(outputPath))
            {
                return false;
            }

            using (var bitmap = new SKBitmap(AutoFieldCanvasWidth, AutoFieldCanvasHeight, SKColorType.Bgra8888, SKAlphaType.Premul))
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);

                var terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(fieldType);
                var fit = ComputeAutoFieldFit(terrainImpl, fieldWidth, fieldHeight);
                float scale = fit.scale;
                float originX = fit.originX;
                float originY = fit.originY;

                // Snap points are turned off for the export, and American football fields also
                // draw projected hash marks.
                terrainImpl.RenderSnapPoints = false;
                if (terrainImpl is AmericanFootballFieldMappingTerrainImplementation afInfo)
                {
                    afInfo.RenderProjectedHashMarks = true;
                }

                // DrawTerrain supplies points in preview units; the callback applies the same
                // scale and origin that RemapAutoPlayerPositionsToFieldImage uses.
                terrainImpl.DrawTerrain(canvas, fieldWidth, fieldHeight, pointInMeters =>
                {
                    float px = originX + pointInMeters.Item1 * scale;
                    float py = originY + pointInMeters.Item2 * scale;
                    return (px, py);
                });

                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    var dir = Path.GetDirectoryName(outputPath);
                    if (string.IsNullOrWhiteSpace(dir))
                    {
                        return false;
                    }
                    Directory.CreateDirectory(dir);
                    // The PNG is first written to a ".tmp" file and then moved over any existing
                    // output, so a partly written file never sits at outputPath.
                    string tempPath = outputPath + ".tmp";
                    using (var fileStream = File.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        data.SaveTo(fileStream);
                    }

                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    File.Move(tempPath, outputPath);
                    return true;
                }
            }
        }
    }
}
