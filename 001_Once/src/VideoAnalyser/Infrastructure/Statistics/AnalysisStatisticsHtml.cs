/*
 * Builds one self-contained HTML report for a single video analysis and can open it in the default
 * browser. ExportAndOpen loads the action configuration when none is passed, calls Export, writes
 * the text to a random temp file and passes that path to the URL opener. Export collects localized
 * UI texts, per-action records, playlists and two XML exports into one JSON object, and puts it
 * between the fixed HtmlHead and HtmlTail strings. HtmlHead ends inside an opening JSON data
 * script element; HtmlTail closes it and adds the script that parses the data and draws every
 * view.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.AnalysisRW;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;

namespace Once.VideoAnalyser.Infrastructure.Statistics
{
    /// <summary>
    /// Generira i otvara samodostatnu HTML stranicu sa sazetkom analize.
    ///
    /// Podaci se ugraduju kao JSON blok, a renderiranje je u skripti koja ide NAKON svih podataka.
    /// Nema CDN-a, fontova niti slika: paleta je u CSS varijablama, a crtanje (timeline,
    /// bar ljestvica, donut po tagu) je vlastiti inline SVG.
    ///
    /// Stranica nosi dva ugradena XML izvoza (analiza i konfiguracija) koji se preuzimaju gumbima.
    /// '&lt;/' se u JSON-u izbjegava u '&lt;\/' da se skripta blok ne bi zatvorio.
    /// </summary>
    public static class AnalysisStatisticsHtml
    {
        /// <summary>
        /// Every key the page script looks up, through L() or a data-l10n attribute, has to be
        /// listed here. Export turns this array into the ui dictionary, and for a key that is
        /// missing the page falls back to showing the raw key text. Keys go out with their resolved
        /// text, so the page never needs the application to translate anything. ToDictionary throws
        /// on a repeated key, so a duplicate entry in this array makes every Export call fail.
        /// </summary>
        private static readonly string[] UiLabelKeys = new string[]
        {
            "ExportToFile_Label1", "ExportToFile_Label3", "ExportToFile_Label6",
            "ExportToFile_Label_TotalGood", "ExportToFile_Label_TotalBad",
            "HtmlStats_Tab_Summary", "HtmlStats_Tab_Timeline", "HtmlStats_Tab_ActionLabels", "HtmlStats_Tab_Playlists",
            "HtmlStats_Kpi_Actions", "HtmlStats_Kpi_Favorites", "HtmlStats_Kpi_TagsInUse",
            "HtmlStats_Filter_SearchPlaceholder", "HtmlStats_Filter_AllCategories", "HtmlStats_Filter_Reset", "HtmlStats_Filter_OfMainActions",
            "HtmlStats_Section_ActionsByCategory", "HtmlStats_Section_Table", "HtmlStats_Section_ActionTimeline",
            "HtmlStats_NoMark", "HtmlStats_Other",
            "HtmlStats_Col_Time", "HtmlStats_Col_Duration", "HtmlStats_Col_Mark", "HtmlStats_Col_Note", "HtmlStats_Col_PctGood",
            "HtmlStats_Empty_NoActions", "HtmlStats_Empty_NoPlayers", "HtmlStats_Empty_NoActionLabels", "HtmlStats_Empty_NoPlaylists", "HtmlStats_Empty_PlaylistFiltered",
            "HtmlStats_TimelineNote", "HtmlStats_Generated", "HtmlStats_Btn_DownloadAnalysis", "HtmlStats_Btn_DownloadConfiguration", "HtmlStats_Btn_SaveForSharing",
            "HtmlStats_Suggest_ActionLabel", "HtmlStats_Tooltip_To", "HtmlStats_CountOfTotal", "HtmlStats_TagCount"
        };

        /// <summary>Snima HTML u temp datoteku i otvara u zadanom pregledniku. Vraca true kad je URL otvoren.</summary>
        public static bool ExportAndOpen(DBVideoAnalysis dbva, DBActionConfiguration config = null)
        {
            // A random file name under the temp folder gives each call its own file, so earlier
            // reports are not overwritten. The .html extension matches the content Export returns.
            // The path is built before the try so both the log message and the later existence
            // check can use it. Nothing in this class deletes the file afterwards.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".html");
            // One outer try covers both the configuration lookup and the write. Any exception from
            // Export or WriteAllText is logged and swallowed here. Success is decided afterwards
            // by whether the file exists, not by a flag set inside the block.
            try
            {
                // A caller-supplied configuration is used as it is; only a null one triggers the
                // lookup by the analysis' ActionConfigurationId. If the configuration is still
                // null after this, the page puts every tag into one group, and the configuration
                // download button is left out.
                if (config == null)
                {
                    // The null-conditional call treats a missing repository like a missing
                    // configuration, not as an error. If the lookup throws, the inner catch logs
                    // the message and the export continues without a configuration. A database
                    // problem therefore never stops the report itself from being produced.
                    try { config = VideoAnalyserApplication.ActionConfigRepo?.GetById(dbva.ActionConfigurationId); }
                    catch (Exception dbEx) { VideoAnalyserApplication.Log($"ExportAndOpen: could not load the action configuration: {dbEx.Message}"); }
                }
                // Export builds the whole page in memory before anything touches the disk. If
                // building fails, WriteAllText never runs and the method returns false.
                // WriteAllText without an encoding argument writes UTF-8, which matches the
                // charset declared in HtmlHead.
                File.WriteAllText(path, Export(dbva, config));
            }
            catch (Exception ex) { VideoAnalyserApplication.Log($"ExportAndOpen: could not generate or write '{path}': {ex.Message}"); }
            // An existing file is the only proof used that the write went through; the opener is
            // called only in that case.
            if (!File.Exists(path)) return false; // uzrok je vec zabiljezen u logu
            // The result comes straight from ResourceManager.UrlOpener. The temp file is left on
            // disk whichever way that call turns out.
            return ResourceManager.UrlOpener(path);
        }

        /// <summary>
        /// Returns the complete HTML text. analysis is dereferenced without a null check. A null
        /// configuration is allowed and turns into JSON null for both config and configurationXml.
        /// System.Text.Json keeps the declared names of anonymous-type properties, and HtmlTail
        /// reads each top-level name exactly as written here (DATA.title, DATA.actions,
        /// DATA.playlists and so on). Renaming one of these properties breaks the page without any
        /// compile-time error.
        /// </summary>
        public static string Export(DBVideoAnalysis analysis, DBActionConfiguration configuration)
        {
            // The players tab title, the players section heading and the tag type shown in search
            // suggestions all come from the PlayersLabel setting.
            string playersCaption = AppSettings.Get("PlayersLabel");
            // IsNullOrEmpty treats an unset setting and an empty one the same way, and both fall
            // back to the localized ExportToFile_Label7 text. A setting that holds only spaces is
            // kept as it is.
            if (string.IsNullOrEmpty(playersCaption)) playersCaption = Labels.GetLabel("ExportToFile_Label7");

            // config is null when there is no configuration, and the page reads that as "all tags
            // in one group". Otherwise config carries only the names from PlayersAndLabels. An
            // empty name list is not the same as null: with an empty list every tag counts as an
            // action label. Example: names ["Goalkeeper"] and an action tagged Goalkeeper and
            // Counter put Goalkeeper on the players tab and Counter on the action labels tab.
            object config = configuration == null ? null : new
            {
                playersAndLabels = ( configuration.PlayersAndLabels.Select(p => p.Name).ToList() )
            };
            // generated uses the "g" pattern, short date plus short time, in the culture of the UI
            // language. lang is set as the page's lang attribute. Main actions and each playlist's
            // actions go through ActionToJson separately, so an action in a playlist appears as
            // its own copy. The page filters playlist copies with the same predicate, but only
            // main actions feed the KPIs, the summary and the timeline. WriteIndented only makes
            // the embedded block easier to read.
            string json = JsonSerializer.Serialize(new
            {
                title = analysis.Title,
                generated = DateTime.Now.ToString("g", LanguageCulture()),
                lang = Labels.GetLanguageCode(),
                ui = UiLabelKeys.ToDictionary(k => k, k => Labels.GetLabel(k)),
                playersCaption,
                config,
                analysisXml = AnalysisToXmlString(analysis),
                configurationXml = ConfigurationToXmlString(configuration),
                actions = analysis.VideoActions.Select(a => ActionToJson(a, configuration)).ToList(),
                playlists = analysis.ActionPlaylists.Select(pl => new
                {
                    name = pl.PlaylistName ?? string.Empty,
                    actions = pl.VideoActions.Select(a => ActionToJson(a, configuration)).ToList()
                }).ToList()
            }, new JsonSerializerOptions { WriteIndented = true });
            // vanjski tekstovi ne smiju zatvoriti <script>: '<\/' je u JSON-u ekvivalent za '</'
            json = json.Replace("</", "<\\/");
            // HtmlHead stops right after the opening tag of the application/json script element,
            // and HtmlTail starts with its closing tag. The JSON is therefore the whole text
            // content of that element, and the page reads it with textContent and JSON.parse.
            // Because the data element comes before the rendering script, the browser has already
            // parsed it when that script runs.
            return HtmlHead + json + HtmlTail;
        }

        /// <summary>
        /// Picks the culture for the generated timestamp from the UI language code; for example
        /// "hr" gives Croatian date and time order.
        /// </summary>
        private static CultureInfo LanguageCulture()
        {
            // CultureInfo.GetCultureInfo throws CultureNotFoundException for a name it does not
            // know. Only that exception is caught, and it falls back to the thread's current
            // culture so the export still succeeds.
            try { return CultureInfo.GetCultureInfo(Labels.GetLanguageCode()); }
            catch (CultureNotFoundException) { return CultureInfo.CurrentCulture; }
        }

        /// <summary>
        /// Produces the text behind the analysis download button. Unlike the configuration XML, the
        /// result is never null, so the page always shows this button.
        /// </summary>
        private static string AnalysisToXmlString(DBVideoAnalysis analysis)
        {
            // The XML exists only in memory for the length of this call; nothing is written to
            // disk for it.
            using (var ms = new MemoryStream())
            {
                // AnalysisRW.Save writes into the memory stream. ToArray copies the whole buffer
                // no matter where Save leaves the stream position.
                AnalysisRW.Save(ms, analysis);
                // The bytes are decoded as UTF-8. The string is then JSON-escaped inside the page,
                // and downloadText turns it back into a file when the button is clicked.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Produces the text behind the configuration download button, or null when there is no
        /// configuration.
        /// </summary>
        private static string ConfigurationToXmlString(DBActionConfiguration configuration)
        {
            // A null configuration reaches the page as configurationXml: null, and the page then
            // does not create the configuration button at all.
            if (configuration == null) return null;
            using (var ms = new MemoryStream())
            {
                // Tab indentation with each attribute on its own line only changes how the
                // downloaded file looks, not what it contains.
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", NewLineOnAttributes = true };
                // Leaving this using block disposes the XmlWriter, which flushes its buffered
                // output into the memory stream. Reading ms inside the block could return a
                // truncated document.
                using (XmlWriter xw = XmlWriter.Create(ms, settings))
                {
                    // WriteStartDocument emits the XML declaration before
                    // Configuration.SaveToXmlWriter writes the content. WriteEndDocument then
                    // closes any elements still open, so the three calls must stay in this order.
                    xw.WriteStartDocument();
                    Configuration.SaveToXmlWriter(xw, configuration);
                    xw.WriteEndDocument();
                }
                // This runs after the writer has been disposed, so the buffer holds the complete
                // document.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Flattens one action into the shape the page script expects. Null names and remarks
        /// become empty strings because the page concatenates and folds them for search and
        /// tooltips. type keeps the numeric action type, while category is the display label from
        /// ActionTypeHelper for that type and configuration. The page groups by that label. start
        /// and end are treated by the page as seconds: fmt(3725) shows 1:02:05. If both good and
        /// bad arrive true, the page shows good. players is copied into a new list.
        /// </summary>
        private static object ActionToJson(DBVideoAction a, DBActionConfiguration configuration) => new
        {
            name = a.ActionName ?? string.Empty,
            type = (int)a.ActionType,
            category = ActionTypeHelper.GetActionTypeLabelForProjectStatistic((int)a.ActionType, configuration),
            start = a.StartTime,
            end = a.EndTime,
            good = a.IsGood,
            bad = a.IsBad,
            favorite = a.IsFavorite,
            remark = a.Remark ?? string.Empty,
            players = a.PlayersAndLabels.ToList()
        };

        /// <summary>
        /// First half of the page, held in a C# verbatim string, so each doubled quote here becomes
        /// a single quote in the output. The :root variables define a light palette, and the
        /// prefers-color-scheme media query swaps in a dark one. The script colours categories with
        /// --series-1 to --series-8, with every category past the eighth reusing --series-8. It
        /// colours the seven most frequent action names with --series-1 to --series-7 and the rest
        /// with --neutral. Body elements are empty containers filled by id and data-l10n. The
        /// string must end inside the opening data script tag.
        /// </summary>
        private const string HtmlHead = @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<title></title>
<style>
  :root {
    color-scheme: light;
    --surface-1: #fcfcfb; --page: #f9f9f7;
    --ink-1: #0b0b0b; --ink-2: #52514e; --ink-3: #898781;
    --grid: #e1e0d9; --axis: #c3c2b7; --ring: rgba(11,11,11,0.10);
    --series-1: #2a78d6; --series-2: #eb6834; --series-3: #1baf7a; --series-4: #eda100;
    --series-5: #e87ba4; --series-6: #008300; --series-7: #4a3aa7; --series-8: #e34948;
    --status-good: #0ca30c; --status-bad: #d03b3b; --neutral: #c3c2b7;
    --accent: #2a78d6;
  }
  @media (prefers-color-scheme: dark) {
    :root {
      color-scheme: dark;
      --surface-1: #1a1a19; --page: #0d0d0d;
      --ink-1: #ffffff; --ink-2: #c3c2b7; --ink-3: #898781;
      --grid: #2c2c2a; --axis: #383835; --ring: rgba(255,255,255,0.10);
      --series-1: #3987e5; --series-2: #d95926; --series-3: #199e70; --series-4: #c98500;
      --series-5: #d55181; --series-6: #008300; --series-7: #9085e9; --series-8: #e66767;
      --status-good: #0ca30c; --status-bad: #d03b3b; --neutral: #52514e;
      --accent: #3987e5;
    }
  }
  * { box-sizing: border-box; }
  body { margin: 0; background: var(--page); color: var(--ink-1);
         font-family: system-ui, -apple-system, ""Segoe UI"", sans-serif; font-size: 14px; }
  header { padding: 20px 28px 0 28px; }
  h1 { font-size: 20px; margin: 0 0 2px 0; }
  .generated { color: var(--ink-3); font-size: 12px; margin: 0; }
  .headrow { display: flex; align-items: flex-start; justify-content: space-between; gap: 12px; }
  .dlbtns { display: flex; gap: 8px; flex-wrap: wrap; padding-top: 4px; }
  .dlbtn { font: inherit; background: var(--surface-1); border: 1px solid var(--grid); color: var(--ink-2);
           border-radius: 8px; padding: 6px 12px; cursor: pointer; }
  .dlbtn:hover { border-color: var(--accent); color: var(--ink-1); }
  main { padding: 0 28px 40px 28px; max-width: 1180px; }

  .kpis { display: flex; gap: 12px; flex-wrap: wrap; margin: 16px 0 4px 0; }
  .tile { background: var(--surface-1); border: 1px solid var(--ring); border-radius: 10px;
          padding: 10px 16px 12px 16px; min-width: 128px; }
  .tile .lbl { color: var(--ink-2); font-size: 12px; }
  .tile .val { font-size: 28px; font-weight: 600; margin-top: 2px; }
  .tile .sub { color: var(--ink-3); font-size: 11px; margin-top: 2px; }

  .filters { display: flex; gap: 8px; flex-wrap: wrap; align-items: center;
             margin: 14px 0 10px 0; padding: 10px 12px; background: var(--surface-1);
             border: 1px solid var(--ring); border-radius: 10px; }
  .filters input[type=search], .filters select {
      font: inherit; color: var(--ink-1); background: var(--page);
      border: 1px solid var(--grid); border-radius: 7px; padding: 5px 9px; }
  .searchwrap { position: relative; }
  .suggest { position: absolute; top: calc(100% + 4px); left: 0; min-width: 260px; z-index: 20;
             background: var(--surface-1); border: 1px solid var(--ring); border-radius: 8px;
             box-shadow: 0 6px 18px rgba(0,0,0,0.18); padding: 4px; display: none; }
  .suggest div { padding: 6px 10px; border-radius: 6px; cursor: pointer; display: flex; gap: 8px; align-items: baseline; }
  .suggest div.sel, .suggest div:hover { background: var(--page); }
  .suggest .typ { margin-left: auto; color: var(--ink-3); font-size: 11px; }
  .fchip { display: inline-flex; align-items: center; gap: 6px; background: var(--page);
           border: 1px solid var(--accent); border-radius: 999px; padding: 3px 10px; font-size: 13px; }
  .fchip .typ { color: var(--ink-3); font-size: 11px; }
  .fchip button { border: none; background: none; color: var(--ink-3); cursor: pointer; font: inherit; padding: 0 2px; }
  .chip { font: inherit; border: 1px solid var(--grid); background: var(--page); color: var(--ink-2);
          border-radius: 999px; padding: 4px 12px; cursor: pointer; }
  .chip.on { border-color: var(--accent); color: var(--ink-1); box-shadow: inset 0 0 0 1px var(--accent); }
  .chip .dot { display: inline-block; width: 8px; height: 8px; border-radius: 50%; margin-right: 5px; }
  .filters .reset { margin-left: auto; background: none; border: none; color: var(--ink-3);
                    cursor: pointer; font: inherit; text-decoration: underline; }
  .fcount { color: var(--ink-3); font-size: 12px; }

  nav.tabs { display: flex; gap: 2px; border-bottom: 1px solid var(--grid); margin: 6px 0 16px 0; }
  nav.tabs button { font: inherit; background: none; border: none; padding: 9px 14px; cursor: pointer;
                    color: var(--ink-2); border-bottom: 2px solid transparent; margin-bottom: -1px; }
  nav.tabs button.on { color: var(--ink-1); font-weight: 600; border-bottom-color: var(--accent); }

  section.card { background: var(--surface-1); border: 1px solid var(--ring); border-radius: 10px;
                 padding: 16px 18px; margin-bottom: 16px; }
  section.card h2 { font-size: 15px; margin: 0 0 10px 0; }
  .legend { display: flex; gap: 14px; flex-wrap: wrap; color: var(--ink-2); font-size: 12px; margin: 4px 0 10px 0; }
  .legend .key { display: inline-flex; align-items: center; gap: 5px; }
  .legend .sw { width: 10px; height: 10px; border-radius: 3px; display: inline-block; }

  table.data { border-collapse: collapse; width: 100%; font-size: 13px; }
  table.data th { text-align: left; color: var(--ink-3); font-weight: 500; font-size: 12px;
                  border-bottom: 1px solid var(--grid); padding: 5px 10px 5px 0; }
  table.data td { border-bottom: 1px solid var(--grid); padding: 5px 10px 5px 0; vertical-align: top; }
  table.data td.num, table.data th.num { text-align: right; font-variant-numeric: tabular-nums; }
  table.data td.time { font-variant-numeric: tabular-nums; white-space: nowrap; color: var(--ink-2); }
  table.data tr.cat td { color: var(--ink-3); font-size: 12px; padding-top: 12px; border-bottom: none; }
  .mark { display: inline-flex; align-items: center; gap: 4px; font-size: 12px; }
  .mark .dot { width: 8px; height: 8px; border-radius: 50%; }
  .remarkcell { color: var(--ink-2); max-width: 420px; }
  .muted { color: var(--ink-3); }

  .barrow { display: grid; grid-template-columns: 190px 1fr 52px; align-items: center; gap: 10px; margin: 3px 0; }
  .barrow .nm { font-size: 13px; color: var(--ink-1); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .barrow .tot { font-size: 12px; color: var(--ink-2); font-variant-numeric: tabular-nums; }
  .barrow svg { display: block; width: 100%; height: 16px; }

  details.tag { border: 1px solid var(--grid); border-radius: 9px; margin: 6px 0; background: var(--surface-1); }
  details.tag summary { cursor: pointer; padding: 8px 12px; display: flex; align-items: center; gap: 10px; list-style: none; }
  details.tag summary::-webkit-details-marker { display: none; }
  details.tag summary .nm { font-weight: 600; }
  .cnt { font-size: 12px; color: var(--ink-2); font-variant-numeric: tabular-nums; }
  .cnt b { color: var(--ink-1); }
  details.tag .body { padding: 4px 14px 14px 14px; display: flex; gap: 26px; flex-wrap: wrap; }
  .donutwrap { display: flex; gap: 14px; align-items: center; }
  .donutlegend { font-size: 12px; color: var(--ink-2); }
  .donutlegend div { display: flex; align-items: center; gap: 6px; margin: 2px 0; }
  .donutlegend .sw { width: 10px; height: 10px; border-radius: 3px; }
  .donutlegend .v { font-variant-numeric: tabular-nums; color: var(--ink-1); }
  .cliptable { flex: 1; min-width: 340px; }

  #tooltip { position: fixed; pointer-events: none; z-index: 10; background: var(--surface-1);
             color: var(--ink-1); border: 1px solid var(--ring); border-radius: 8px;
             box-shadow: 0 4px 14px rgba(0,0,0,0.18); padding: 7px 10px; font-size: 12px;
             max-width: 300px; display: none; }
  #tooltip .t { color: var(--ink-3); }
  .empty { color: var(--ink-3); padding: 14px 0; }
</style>
</head>
<body>
<header>
  <div class=""headrow"">
    <div>
      <h1 id=""title""></h1>
      <p class=""generated"" id=""generated""></p>
    </div>
    <div class=""dlbtns"" id=""dlbtns""></div>
  </div>
  <div class=""kpis"" id=""kpis""></div>
</header>
<main>
  <div class=""filters"" id=""filters"">
    <span class=""searchwrap"">
      <input type=""search"" id=""f-search"" autocomplete=""off"">
      <div class=""suggest"" id=""f-suggest""></div>
    </span>
    <span id=""f-chips"" style=""display:contents""></span>
    <select id=""f-cat""><option value="""" data-l10n=""HtmlStats_Filter_AllCategories""></option></select>
    <button class=""chip"" id=""f-good""><span class=""dot"" style=""background:var(--status-good)""></span><span data-l10n=""ExportToFile_Label_TotalGood""></span></button>
    <button class=""chip"" id=""f-bad""><span class=""dot"" style=""background:var(--status-bad)""></span><span data-l10n=""ExportToFile_Label_TotalBad""></span></button>
    <button class=""chip"" id=""f-fav"">&#9733; <span data-l10n=""HtmlStats_Kpi_Favorites""></span></button>
    <span class=""fcount"" id=""f-count""></span>
    <button class=""reset"" id=""f-reset"" data-l10n=""HtmlStats_Filter_Reset""></button>
  </div>
  <nav class=""tabs"" id=""tabs""></nav>
  <div id=""content""></div>
</main>
<div id=""tooltip""></div>

<script type=""application/json"" id=""statistics-data"">
";

        /// <summary>
        /// Second half: closes the data element and holds the whole renderer in one IIFE. PAGE_HTML
        /// is captured before any DOM change, then DATA is parsed and the texts, colour maps and
        /// suggestion index are built before the first render(). Filter controls only change the
        /// shared F object and call render(), which refilters DATA.actions and redraws the KPI
        /// tiles, the count and the active tab. Example: a 70-minute timeline gets grid lines every
        /// 900 s, labelled 0', 15', 30' and so on. A #timeline hash opens that tab, and ?tag=
        /// preselects a matching chip.
        /// </summary>
        private const string HtmlTail = @"
</script>
<script>
(function () {
'use strict';

// Snimka izvornog dokumenta PRIJE bilo kakve izmjene DOM-a: skripta se izvrsava kao zadnji
// element stranice pa je sve rasclanjeno, a nista jos nije renderirano. Serializacija nije
// bajt-identicna originalnoj datoteci (npr. &#9733; postaje slovo ★, atributi se ponovno
// citiraju), ali JSON podaci i skripte se prenose netaknuti pa se spremljena kopija ponovno
// ponasa kao original (ukljucujuci i same gumbe za preuzimanje).
var PAGE_HTML = '<!DOCTYPE html>\n' + document.documentElement.outerHTML;

var DATA = JSON.parse(document.getElementById('statistics-data').textContent);
// tekstovi stranice dolaze iz DATA.ui (kljuc -> tekst); formatter se ne zove F jer je F stanje filtara
function L(key) { return (DATA.ui && DATA.ui[key]) || key; }
function formatUi(tpl) { var a = arguments; return String(tpl).replace(/\{(\d+)\}/g, function (m, i) { return a[+i + 1] === undefined ? m : a[+i + 1]; }); }
document.documentElement.lang = DATA.lang || '';
Array.prototype.forEach.call(document.querySelectorAll('[data-l10n]'), function (e) { e.textContent = L(e.getAttribute('data-l10n')); });
// config: null = konfiguracija ne postoji (sve u jednu grupu); prazna lista = svi tagovi su action labeli
var CONFIG_NAMES = DATA.config ? DATA.config.playersAndLabels : [];
var CONFIG_SET = new Set(CONFIG_NAMES);
DATA.actions.forEach(function (a, i) { a.idx = i; });
// unija glavnih i playlist akcija: hrani SAMO filtere/autosuggest, nikad glavne prikaze
var ALL_ACTIONS = DATA.actions.slice();
DATA.playlists.forEach(function (p) { ALL_ACTIONS = ALL_ACTIONS.concat(p.actions); });

// ------------------------------------------------------------- pomocne
function el(tag, cls, text) {
  var e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text !== undefined) e.textContent = text;
  return e;
}
function svgEl(tag, attrs) {
  var e = document.createElementNS('http://www.w3.org/2000/svg', tag);
  for (var k in attrs) e.setAttribute(k, attrs[k]);
  return e;
}
function fmt(sec) {
  var t = Math.max(0, Math.floor(sec));
  return Math.floor(t / 3600) + ':' + ('0' + Math.floor((t % 3600) / 60)).slice(-2) + ':' + ('0' + t % 60).slice(-2);
}
// MAIN_CATS (samo glavne akcije) odreduje laneove timelinea i grupiranje sazetka;
// FILTER_CATS (unija) hrani category dropdown; CAT_COLOR prati entitet preko unije
var MAIN_CATS = [];
DATA.actions.forEach(function (a) { if (MAIN_CATS.indexOf(a.category) < 0) MAIN_CATS.push(a.category); });
var FILTER_CATS = MAIN_CATS.slice();
ALL_ACTIONS.forEach(function (a) { if (FILTER_CATS.indexOf(a.category) < 0) FILTER_CATS.push(a.category); });
var CAT_COLOR = {};
FILTER_CATS.forEach(function (c, i) { CAT_COLOR[c] = 'var(--series-' + Math.min(i + 1, 8) + ')'; });

// globalna mapa naziv akcije -> boja (po ukupnoj frekvenciji; boja prati entitet, filtri je ne mijenjaju)
var nameCounts = {};
DATA.actions.forEach(function (a) { nameCounts[a.name] = (nameCounts[a.name] || 0) + 1; });
var NAME_SLOT = {};
Object.keys(nameCounts).sort(function (x, y) { return nameCounts[y] - nameCounts[x]; })
  .forEach(function (n, i) { NAME_SLOT[n] = i < 7 ? 'var(--series-' + (i + 1) + ')' : 'var(--neutral)'; });

// ------------------------------------------------------------- tooltip
var tip = document.getElementById('tooltip');
function tipShow(html, ev) {
  tip.innerHTML = html;
  tip.style.display = 'block';
  var x = ev.clientX + 14, y = ev.clientY + 12;
  var r = tip.getBoundingClientRect();
  if (x + r.width > window.innerWidth - 8) x = ev.clientX - r.width - 10;
  if (y + r.height > window.innerHeight - 8) y = ev.clientY - r.height - 10;
  tip.style.left = x + 'px'; tip.style.top = y + 'px';
}
function tipHide() { tip.style.display = 'none'; }
function esc(s) { return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/""/g, '&quot;'); }
function actionTip(a) {
  var mark = a.good ? ' &middot; ' + esc(L('ExportToFile_Label_TotalGood')) : (a.bad ? ' &middot; ' + esc(L('ExportToFile_Label_TotalBad')) : '');
  var fav = a.favorite ? ' &middot; &#9733;' : '';
  return '<b>' + esc(a.name) + '</b> <span class=""t"">(' + esc(a.category) + ')</span>' + mark + fav +
    '<br><span class=""t"">' + fmt(a.start) + ' ' + esc(L('HtmlStats_Tooltip_To')) + ' ' + fmt(a.end) + '</span>' +
    (a.players.length ? '<br>' + a.players.map(esc).join(', ') : '') +
    (a.remark ? '<br><span class=""t"">' + esc(a.remark) + '</span>' : '');
}
function hover(node, htmlFn) {
  node.addEventListener('mousemove', function (ev) { tipShow(htmlFn(), ev); });
  node.addEventListener('mouseleave', tipHide);
}

// ------------------------------------------------------------- filtri
// chips: {kind:'tag'|'name', value} - tocan odabir entiteta iz autosuggest dropdowna
var F = { search: '', chips: [], cat: '', good: false, bad: false, fav: false };
function fold(s) { return s.toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, ''); }
function matchesFilters(a) {
  if (F.cat && a.category !== F.cat) return false;
  if (F.good && !a.good) return false;
  if (F.bad && !a.bad) return false;
  if (F.fav && !a.favorite) return false;
  for (var i = 0; i < F.chips.length; i++) {
    var c = F.chips[i];
    if (c.kind === 'tag' && a.players.indexOf(c.value) < 0) return false;
    if (c.kind === 'name' && a.name !== c.value) return false;
  }
  var q = fold(F.search.trim());
  if (q) {
    var hay = fold(a.name + ' ' + a.remark + ' ' + a.players.join(' '));
    if (hay.indexOf(q) < 0) return false;
  }
  return true;
}
function filtered(source) { return source.filter(matchesFilters); }

// klasifikacija taga: clanstvo u konfiguracijskoj listi; bez konfiguracije sve u jednu grupu
function tagBucket(name) { return DATA.config === null || CONFIG_SET.has(name) ? 'config' : 'action'; }

// autosuggest indeks: svi entiteti po kojima se moze tocno filtrirati (unija ukljucuje playlist-only)
var SUGGEST = [];
(function () {
  var seen = new Set();
  CONFIG_NAMES.forEach(function (n) {
    seen.add(n); SUGGEST.push({ kind: 'tag', value: n, type: DATA.playersCaption });
  });
  ALL_ACTIONS.forEach(function (a) {
    a.players.forEach(function (p) {
      if (!seen.has(p)) {
        seen.add(p);
        SUGGEST.push({ kind: 'tag', value: p, type: tagBucket(p) === 'config' ? DATA.playersCaption : L('HtmlStats_Suggest_ActionLabel') });
      }
    });
    if (!seen.has('name:' + a.name)) { seen.add('name:' + a.name); SUGGEST.push({ kind: 'name', value: a.name, type: L('ExportToFile_Label3') }); }
  });
})();

// ------------------------------------------------------------- sekcije
function markCell(a) {
  // good i bad su iskljucivi (VM setteri brisu suprotnu zastavicu); good ima prednost za legacy podatke
  var s = el('span', 'mark');
  if (a.good) { var d = el('span', 'dot'); d.style.background = 'var(--status-good)'; s.appendChild(d); s.appendChild(document.createTextNode(L('ExportToFile_Label_TotalGood'))); }
  else if (a.bad) { var d2 = el('span', 'dot'); d2.style.background = 'var(--status-bad)'; s.appendChild(d2); s.appendChild(document.createTextNode(L('ExportToFile_Label_TotalBad'))); }
  else s.appendChild(el('span', 'muted', '–'));
  if (a.favorite) s.appendChild(document.createTextNode(' ★'));
  return s;
}

function clipTable(list) {
  var t = el('table', 'data');
  var tr = el('tr');
  [L('HtmlStats_Col_Time'), L('HtmlStats_Col_Duration'), L('ExportToFile_Label3'), L('ExportToFile_Label6'), L('HtmlStats_Col_Mark'), L('HtmlStats_Col_Note')].forEach(function (h, i) {
    var th = el('th', i === 1 ? 'num' : null, h); tr.appendChild(th);
  });
  var thead = el('thead'); thead.appendChild(tr); t.appendChild(thead);
  var tb = el('tbody');
  list.forEach(function (a) {
    var r = el('tr');
    r.appendChild(el('td', 'time', fmt(a.start) + ' – ' + fmt(a.end)));
    r.appendChild(el('td', 'num', Math.round(a.end - a.start) + ' s'));
    r.appendChild(el('td', null, a.name));
    r.appendChild(el('td', null, a.category));
    var m = el('td'); m.appendChild(markCell(a)); r.appendChild(m);
    r.appendChild(el('td', 'remarkcell', a.remark || ''));
    tb.appendChild(r);
  });
  t.appendChild(tb);
  return t;
}

// --- Sazetak
function renderSummary(root, acts) {
  var card = el('section', 'card');
  card.appendChild(el('h2', null, L('HtmlStats_Section_ActionsByCategory')));
  var lg = el('div', 'legend');
  [[L('ExportToFile_Label_TotalGood'), 'var(--status-good)'], [L('ExportToFile_Label_TotalBad'), 'var(--status-bad)'], [L('HtmlStats_NoMark'), 'var(--neutral)']].forEach(function (k) {
    var key = el('span', 'key'); var sw = el('span', 'sw'); sw.style.background = k[1];
    key.appendChild(sw); key.appendChild(document.createTextNode(k[0])); lg.appendChild(key);
  });
  card.appendChild(lg);

  // good/bad su iskljucivi u aplikaciji; good ima prednost ako bi legacy podatak imao oboje
  var byCat = {};
  acts.forEach(function (a) {
    var k = a.category + '|' + a.name;
    (byCat[a.category] = byCat[a.category] || {})[k] = byCat[a.category][k] || { name: a.name, n: 0, g: 0, b: 0, ne: 0 };
    var c = byCat[a.category][k];
    c.n++;
    if (a.good) c.g++;
    else if (a.bad) c.b++;
    else c.ne++;
  });
  var maxN = 1;
  Object.keys(byCat).forEach(function (c) {
    Object.keys(byCat[c]).forEach(function (k) { maxN = Math.max(maxN, byCat[c][k].n); });
  });

  MAIN_CATS.forEach(function (cat) {
    if (!byCat[cat]) return;
    var h = el('div', null, cat); h.style.cssText = 'color:var(--ink-3);font-size:12px;margin:14px 0 4px 0;';
    card.appendChild(h);
    Object.keys(byCat[cat]).map(function (k) { return byCat[cat][k]; })
      .sort(function (x, y) { return y.n - x.n; })
      .forEach(function (row) {
        var wrap = el('div', 'barrow');
        wrap.appendChild(el('span', 'nm', row.name));
        var W = 600, Hh = 16, bh = 12;
        var svg = svgEl('svg', { viewBox: '0 0 ' + W + ' ' + Hh, preserveAspectRatio: 'none' });
        var scale = (W - 2) / maxN, x = 0;
        [[row.g, 'var(--status-good)', L('ExportToFile_Label_TotalGood')], [row.b, 'var(--status-bad)', L('ExportToFile_Label_TotalBad')], [row.ne, 'var(--neutral)', L('HtmlStats_NoMark')]]
          .forEach(function (seg, si, arr) {
            if (!seg[0]) return;
            var w = Math.max(seg[0] * scale - 2, 1.5);
            var last = arr.slice(si + 1).every(function (s2) { return !s2[0]; });
            var y = (Hh - bh) / 2;
            var r = last ? 4 : 0;
            var d = 'M' + x + ' ' + y + ' h' + (w - r) + (r ? ' a' + r + ' ' + r + ' 0 0 1 ' + r + ' ' + r : '') +
                    ' v' + (bh - 2 * r) + (r ? ' a' + r + ' ' + r + ' 0 0 1 -' + r + ' ' + r : '') + ' h-' + (w - r) + ' z';
            var p = svgEl('path', { d: d, fill: seg[1] });
            hover(p, function () { return '<b>' + esc(row.name) + '</b><br>' + esc(seg[2]) + ': ' + esc(formatUi(L('HtmlStats_CountOfTotal'), seg[0], row.n)); });
            svg.appendChild(p);
            x += w + 2;
          });
        wrap.appendChild(svg);
        var pct = row.n ? Math.round(100 * row.g / row.n) : 0;
        var tot = el('span', 'tot', row.n + ' · ' + pct + '%');
        tot.title = L('ExportToFile_Label1') + ' · ' + L('HtmlStats_Col_PctGood');
        wrap.appendChild(tot);
        card.appendChild(wrap);
      });
  });
  root.appendChild(card);

  var tcard = el('section', 'card');
  tcard.appendChild(el('h2', null, L('HtmlStats_Section_Table')));
  var t = el('table', 'data');
  var trh = el('tr');
  [L('ExportToFile_Label3'), L('ExportToFile_Label1'), L('ExportToFile_Label_TotalGood'), L('ExportToFile_Label_TotalBad'), L('HtmlStats_Col_PctGood')].forEach(function (h2, i) { trh.appendChild(el('th', i ? 'num' : null, h2)); });
  var thead = el('thead'); thead.appendChild(trh); t.appendChild(thead);
  var tb = el('tbody');
  MAIN_CATS.forEach(function (cat) {
    if (!byCat[cat]) return;
    var rc = el('tr', 'cat'); var td = el('td', null, cat); td.colSpan = 5; rc.appendChild(td); tb.appendChild(rc);
    Object.keys(byCat[cat]).map(function (k) { return byCat[cat][k]; })
      .sort(function (x, y) { return y.n - x.n; })
      .forEach(function (row) {
        var r = el('tr');
        r.appendChild(el('td', null, row.name));
        r.appendChild(el('td', 'num', String(row.n)));
        r.appendChild(el('td', 'num', String(row.g)));
        r.appendChild(el('td', 'num', String(row.b)));
        r.appendChild(el('td', 'num', row.n ? Math.round(100 * row.g / row.n) + '%' : ''));
        tb.appendChild(r);
      });
  });
  t.appendChild(tb);
  tcard.appendChild(t);
  root.appendChild(tcard);
}

// --- Timeline
function renderTimeline(root, acts) {
  var card = el('section', 'card');
  card.appendChild(el('h2', null, L('HtmlStats_Section_ActionTimeline')));
  var lg = el('div', 'legend');
  MAIN_CATS.forEach(function (c) {
    var key = el('span', 'key'); var sw = el('span', 'sw'); sw.style.background = CAT_COLOR[c];
    key.appendChild(sw); key.appendChild(document.createTextNode(c)); lg.appendChild(key);
  });
  card.appendChild(lg);
  if (!acts.length) { card.appendChild(el('div', 'empty', L('HtmlStats_Empty_NoActions'))); root.appendChild(card); return; }

  var maxT = 0;
  DATA.actions.forEach(function (a) { maxT = Math.max(maxT, a.end); });
  var W = 1040, LX = 74, RX = 12, laneH = 34, topY = 8, axisH = 24;
  var H = topY + MAIN_CATS.length * laneH + axisH;
  var svg = svgEl('svg', { viewBox: '0 0 ' + W + ' ' + H, style: 'width:100%;display:block;' });
  var plotW = W - LX - RX;
  function xOf(sec) { return LX + plotW * sec / maxT; }

  var step = maxT > 3600 ? 900 : 300;
  for (var s = 0; s <= maxT; s += step) {
    svg.appendChild(svgEl('line', { x1: xOf(s), x2: xOf(s), y1: topY, y2: topY + MAIN_CATS.length * laneH, stroke: 'var(--grid)', 'stroke-width': 1 }));
    var tx = svgEl('text', { x: xOf(s), y: H - 8, 'text-anchor': 'middle', fill: 'var(--ink-3)', 'font-size': 11, style: 'font-variant-numeric:tabular-nums' });
    tx.textContent = Math.round(s / 60) + ""'"";
    svg.appendChild(tx);
  }
  MAIN_CATS.forEach(function (cat, li) {
    var y = topY + li * laneH;
    var lbl = svgEl('text', { x: LX - 10, y: y + laneH / 2 + 4, 'text-anchor': 'end', fill: 'var(--ink-2)', 'font-size': 12 });
    lbl.textContent = cat;
    svg.appendChild(lbl);
    svg.appendChild(svgEl('line', { x1: LX, x2: W - RX, y1: y + laneH - 4, y2: y + laneH - 4, stroke: 'var(--axis)', 'stroke-width': 1 }));
  });
  acts.forEach(function (a) {
    var li = MAIN_CATS.indexOf(a.category);
    var x = xOf(a.start), w = Math.max(xOf(a.end) - x, 3);
    var r = svgEl('rect', { x: x, y: topY + li * laneH + 6, width: w, height: 18, rx: 2, fill: CAT_COLOR[a.category] });
    hover(r, function () { return actionTip(a); });
    svg.appendChild(r);
  });
  card.appendChild(svg);
  card.appendChild(el('div', 'legend', L('HtmlStats_TimelineNote')));
  root.appendChild(card);
}

// --- Tagovi (bucket: 'config' = igraci i general labeli, 'action' = action labeli)
function donut(list) {
  var byName = {};
  list.forEach(function (a) { byName[a.name] = (byName[a.name] || 0) + 1; });
  var entries = Object.keys(byName).map(function (n) { return { name: n, n: byName[n], color: NAME_SLOT[n] }; })
    .sort(function (x, y) { return y.n - x.n; });
  // nazivi bez vlastite boje (izvan globalnih top 7) i sve preko 5 segmenata idu u ""Ostalo""
  var colored = entries.filter(function (e2) { return e2.color !== 'var(--neutral)'; }).slice(0, 5);
  var restN = entries.filter(function (e2) { return colored.indexOf(e2) < 0; })
    .reduce(function (s, e2) { return s + e2.n; }, 0);
  entries = colored;
  if (restN) entries.push({ name: L('HtmlStats_Other'), n: restN, color: 'var(--neutral)' });
  var total = list.length;
  var R = 44, SW = 20, C = 56;
  var svg = svgEl('svg', { viewBox: '0 0 112 112', width: 112, height: 112 });
  var a0 = -Math.PI / 2;
  var gap = total > 0 ? (2 / R) : 0;
  entries.forEach(function (e2) {
    var frac = e2.n / total;
    var a1 = a0 + frac * 2 * Math.PI;
    var g0 = a0 + (entries.length > 1 ? gap / 2 : 0), g1 = a1 - (entries.length > 1 ? gap / 2 : 0);
    if (g1 <= g0) g1 = g0 + 0.01;
    var large = (g1 - g0) > Math.PI ? 1 : 0;
    var d;
    if (frac > 0.999) {
      d = 'M ' + C + ' ' + (C - R) + ' A ' + R + ' ' + R + ' 0 1 1 ' + (C - 0.01) + ' ' + (C - R);
    } else {
      d = 'M ' + (C + R * Math.cos(g0)) + ' ' + (C + R * Math.sin(g0)) +
          ' A ' + R + ' ' + R + ' 0 ' + large + ' 1 ' + (C + R * Math.cos(g1)) + ' ' + (C + R * Math.sin(g1));
    }
    var p = svgEl('path', { d: d, fill: 'none', stroke: e2.color, 'stroke-width': SW });
    hover(p, function () { return '<b>' + esc(e2.name) + '</b><br>' + esc(formatUi(L('HtmlStats_CountOfTotal'), e2.n, total)) + ' (' + Math.round(100 * e2.n / total) + '%)'; });
    svg.appendChild(p);
    a0 = a1;
  });
  var mid = svgEl('text', { x: C, y: C + 5, 'text-anchor': 'middle', fill: 'var(--ink-1)', 'font-size': 17, 'font-weight': 600 });
  mid.textContent = total;
  svg.appendChild(mid);

  var wrap = el('div', 'donutwrap');
  wrap.appendChild(svg);
  var lg = el('div', 'donutlegend');
  entries.forEach(function (e2) {
    var row = el('div');
    var sw = el('span', 'sw'); sw.style.background = e2.color;
    row.appendChild(sw);
    row.appendChild(el('span', null, e2.name));
    row.appendChild(el('span', 'v', '\u00A0' + e2.n));
    lg.appendChild(row);
  });
  wrap.appendChild(lg);
  return wrap;
}

function renderTags(root, acts, bucket, orderedNames, title, emptyMsg) {
  var byTag = {};
  acts.forEach(function (a) {
    a.players.forEach(function (p) {
      if (tagBucket(p) !== bucket) return;
      (byTag[p] = byTag[p] || []).push(a);
    });
  });
  var names = orderedNames.filter(function (n) { return byTag[n]; });
  Object.keys(byTag).sort().forEach(function (n) { if (names.indexOf(n) < 0) names.push(n); });

  var card = el('section', 'card');
  card.appendChild(el('h2', null, title + ' (' + names.length + ')'));
  if (!names.length) { card.appendChild(el('div', 'empty', emptyMsg)); root.appendChild(card); return; }

  names.forEach(function (name) {
    var list = byTag[name];
    var g = list.filter(function (a) { return a.good; }).length;
    var b = list.filter(function (a) { return a.bad; }).length;
    var det = el('details', 'tag');
    var sum = el('summary');
    sum.appendChild(el('span', 'nm', name));
    var cnt = el('span', 'cnt');
    cnt.innerHTML = formatUi(esc(L('HtmlStats_TagCount')), '<b>' + list.length + '</b>', g, b);
    sum.appendChild(cnt);
    det.appendChild(sum);
    var body = el('div', 'body');
    det.addEventListener('toggle', function () {
      if (!det.open || body.childNodes.length) return;
      body.appendChild(donut(list));
      var ct = el('div', 'cliptable');
      ct.appendChild(clipTable(list));
      body.appendChild(ct);
    });
    det.appendChild(body);
    card.appendChild(det);
  });
  root.appendChild(card);
  var first = card.querySelector('details.tag');
  if (first) first.open = true;
}

// --- Playliste (playlist akcije su vlastite kopije, filtriraju se istim predikatom)
function renderPlaylists(root, acts) {
  if (!DATA.playlists.length) {
    var c0 = el('section', 'card'); c0.appendChild(el('div', 'empty', L('HtmlStats_Empty_NoPlaylists'))); root.appendChild(c0); return;
  }
  DATA.playlists.forEach(function (pl) {
    var card = el('section', 'card');
    var list = filtered(pl.actions);
    card.appendChild(el('h2', null, pl.name + ' (' + list.length + ')'));
    if (list.length) card.appendChild(clipTable(list));
    else card.appendChild(el('div', 'empty', L('HtmlStats_Empty_PlaylistFiltered')));
    root.appendChild(card);
  });
}

// ------------------------------------------------------------- kostur
var TABS = [
  { id: 'summary', label: L('HtmlStats_Tab_Summary'), render: renderSummary },
  { id: 'timeline', label: L('HtmlStats_Tab_Timeline'), render: renderTimeline },
  { id: 'players', label: DATA.playersCaption, render: function (r, a) { renderTags(r, a, 'config', CONFIG_NAMES, DATA.playersCaption, L('HtmlStats_Empty_NoPlayers')); } },
  { id: 'actionlabels', label: L('HtmlStats_Tab_ActionLabels'), render: function (r, a) { renderTags(r, a, 'action', [], L('HtmlStats_Tab_ActionLabels'), L('HtmlStats_Empty_NoActionLabels')); } },
  { id: 'playlists', label: L('HtmlStats_Tab_Playlists'), render: renderPlaylists }
];
var activeTab = 'summary';
var hash = (location.hash || '').replace('#', '');
if (TABS.some(function (t) { return t.id === hash; })) activeTab = hash;

function renderKpis(acts) {
  var k = document.getElementById('kpis');
  k.innerHTML = '';
  var g = acts.filter(function (a) { return a.good; }).length;
  var b = acts.filter(function (a) { return a.bad; }).length;
  var f = acts.filter(function (a) { return a.favorite; }).length;
  var tagged = new Set(); acts.forEach(function (a) { a.players.forEach(function (p) { tagged.add(p); }); });
  [[L('HtmlStats_Kpi_Actions'), acts.length, ''], [L('ExportToFile_Label_TotalGood'), g, acts.length ? Math.round(100 * g / acts.length) + '%' : ''],
   [L('ExportToFile_Label_TotalBad'), b, acts.length ? Math.round(100 * b / acts.length) + '%' : ''], [L('HtmlStats_Kpi_Favorites'), f, ''],
   [L('HtmlStats_Kpi_TagsInUse'), tagged.size, '']].forEach(function (row) {
    var t = el('div', 'tile');
    t.appendChild(el('div', 'lbl', row[0]));
    t.appendChild(el('div', 'val', String(row[1])));
    if (row[2]) t.appendChild(el('div', 'sub', row[2]));
    k.appendChild(t);
  });
}

function render() {
  var acts = filtered(DATA.actions);
  renderKpis(acts);
  document.getElementById('f-count').textContent = acts.length + ' ' + formatUi(L('HtmlStats_Filter_OfMainActions'), DATA.actions.length);
  var root = document.getElementById('content');
  root.innerHTML = '';
  TABS.forEach(function (t) { if (t.id === activeTab) t.render(root, acts); });
}

var tabsNav = document.getElementById('tabs');
TABS.forEach(function (t) {
  var b = el('button', t.id === activeTab ? 'on' : null, t.label);
  b.addEventListener('click', function () {
    activeTab = t.id;
    Array.prototype.forEach.call(tabsNav.children, function (c) { c.className = ''; });
    b.className = 'on';
    render();
  });
  tabsNav.appendChild(b);
});

document.getElementById('title').textContent = DATA.title;
document.title = DATA.title;
document.getElementById('generated').textContent = L('HtmlStats_Generated') + ': ' + DATA.generated;

// Preuzimanje ugradenih XML izvoza (analiza / konfiguracija) i samog HTML-a preko blob linka.
// Gumb za konfiguraciju se ne prikazuje kada konfiguracija ne postoji (configurationXml je null).
function sanitizeFileName(s) { return (s || 'export').replace(/[\\\/:*?""<>|]/g, '_').trim() || 'export'; }
function downloadText(name, text, type) {
  var blob = new Blob([text], { type: type || 'text/xml;charset=utf-8' });
  var url = URL.createObjectURL(blob);
  var link = el('a');
  link.href = url;
  link.download = name;
  document.body.appendChild(link);
  link.click();
  link.remove();
  setTimeout(function () { URL.revokeObjectURL(url); }, 2000);
}
(function () {
  var box = document.getElementById('dlbtns');
  var base = sanitizeFileName(DATA.title);
  var bAnalysis = el('button', 'dlbtn', L('HtmlStats_Btn_DownloadAnalysis'));
  bAnalysis.addEventListener('click', function () { downloadText(base + '.xml', DATA.analysisXml); });
  box.appendChild(bAnalysis);
  if (DATA.configurationXml) {
    var bConfig = el('button', 'dlbtn', L('HtmlStats_Btn_DownloadConfiguration'));
    bConfig.addEventListener('click', function () { downloadText(base + '-config.xml', DATA.configurationXml); });
    box.appendChild(bConfig);
  }
  var bShare = el('button', 'dlbtn', L('HtmlStats_Btn_SaveForSharing'));
  bShare.addEventListener('click', function () { downloadText(base + '.html', PAGE_HTML, 'text/html;charset=utf-8'); });
  box.appendChild(bShare);
})();

var catSel = document.getElementById('f-cat');
FILTER_CATS.forEach(function (c) { var o = el('option', null, c); o.value = c; catSel.appendChild(o); });

// autosuggest: dok se tipka, dropdown nudi tocne entitete; odabir postaje chip filter
var searchIn = document.getElementById('f-search');
searchIn.placeholder = L('HtmlStats_Filter_SearchPlaceholder');
var suggestBox = document.getElementById('f-suggest');
var chipsBox = document.getElementById('f-chips');
var suggestSel = -1;

function renderChips() {
  chipsBox.innerHTML = '';
  F.chips.forEach(function (c, i) {
    var chip = el('span', 'fchip');
    chip.appendChild(el('span', null, c.value));
    chip.appendChild(el('span', 'typ', c.type));
    var x = el('button', null, '✕');
    x.addEventListener('click', function () { F.chips.splice(i, 1); renderChips(); render(); });
    chip.appendChild(x);
    chipsBox.appendChild(chip);
  });
}
function addChip(s) {
  if (!F.chips.some(function (c) { return c.kind === s.kind && c.value === s.value; })) F.chips.push(s);
  F.search = ''; searchIn.value = '';
  hideSuggest(); renderChips(); render();
}
function hideSuggest() { suggestBox.style.display = 'none'; suggestSel = -1; }
function showSuggest() {
  var q = fold(searchIn.value.trim());
  if (!q) { hideSuggest(); return; }
  var hits = SUGGEST.filter(function (s) { return fold(s.value).indexOf(q) >= 0; }).slice(0, 8);
  suggestBox.innerHTML = '';
  if (!hits.length) { hideSuggest(); return; }
  hits.forEach(function (s, i) {
    var row = el('div', i === suggestSel ? 'sel' : null);
    row.appendChild(el('span', null, s.value));
    row.appendChild(el('span', 'typ', s.type));
    row.addEventListener('mousedown', function (ev) { ev.preventDefault(); addChip(s); });
    suggestBox.appendChild(row);
  });
  suggestBox.style.display = 'block';
  suggestBox._hits = hits;
}
searchIn.addEventListener('input', function (e) {
  F.search = e.target.value;
  suggestSel = -1;
  showSuggest();
  render();
});
searchIn.addEventListener('keydown', function (e) {
  var hits = suggestBox._hits || [];
  if (suggestBox.style.display !== 'block' || !hits.length) return;
  if (e.key === 'ArrowDown') { e.preventDefault(); suggestSel = (suggestSel + 1) % hits.length; showSuggest(); }
  else if (e.key === 'ArrowUp') { e.preventDefault(); suggestSel = (suggestSel - 1 + hits.length) % hits.length; showSuggest(); }
  else if (e.key === 'Enter' && suggestSel >= 0) { e.preventDefault(); addChip(hits[suggestSel]); }
  else if (e.key === 'Escape') hideSuggest();
});
searchIn.addEventListener('blur', function () { setTimeout(hideSuggest, 150); });

catSel.addEventListener('change', function (e) { F.cat = e.target.value; render(); });
[['f-good', 'good'], ['f-bad', 'bad'], ['f-fav', 'fav']].forEach(function (pair) {
  var btn = document.getElementById(pair[0]);
  btn.addEventListener('click', function () {
    F[pair[1]] = !F[pair[1]];
    btn.classList.toggle('on', F[pair[1]]);
    render();
  });
});
document.getElementById('f-reset').addEventListener('click', function () {
  F = { search: '', chips: [], cat: '', good: false, bad: false, fav: false };
  searchIn.value = '';
  catSel.value = '';
  ['f-good', 'f-bad', 'f-fav'].forEach(function (id) { document.getElementById(id).classList.remove('on'); });
  renderChips(); hideSuggest(); render();
});

// ?q= i ?tag= preseti (deep-link i render provjera)
var params = new URLSearchParams(location.search);
var qParam = params.get('q');
if (qParam) { searchIn.value = qParam; F.search = qParam; }
var tagParam = params.get('tag');
if (tagParam) {
  var hit = SUGGEST.filter(function (s) { return fold(s.value) === fold(tagParam); })[0];
  if (hit) { F.chips.push(hit); renderChips(); }
}

render();
if (qParam) { searchIn.focus(); showSuggest(); }
})();
</script>
</body>
</html>
";
    }
}
