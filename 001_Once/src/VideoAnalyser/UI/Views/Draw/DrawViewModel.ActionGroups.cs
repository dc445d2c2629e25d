/*
 * Reassigns video actions to nodes of the action group tree and imports new actions from disk into
 * a chosen node. When an action moves, a group node gives it only its action type, while a leaf
 * node gives it a name taken from the node title and a type taken from whichever group in
 * ActionGroups or ActionGroupsByPlayer lists that leaf as a child. Both paths end by saving and
 * then rebuilding the action views.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser;
using Once.VideoAnalyser.Database;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;
using Once.VideoAnalyser.UI.Dialogs.VideoExportProgress;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.VideoManager;
using ReactiveUI;
using Once.Drawing;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using StorageInterfaces;
using System.Text.Json;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel
{
    /// <summary>
    /// A node with children counts as a type group, so only ActionType changes. A leaf counts as a
    /// named subgroup, so both name and parent type apply. Null arguments return before anything is
    /// saved.
    /// </summary>
    public void MoveActionToGroup(VideoActionViewModel sourceAction, ActionGroupNode targetNode)
    {
        if (sourceAction == null || targetNode == null)
            return;
        
        if(targetNode.HasChildren)
        {
            if (targetNode.ActionType != null)
            {
                sourceAction.ActionType = targetNode.ActionType.Value;
            }
            
        }
        else
        {
            var actionName = ExtractActionNameFromTitle(targetNode.Title);
            if (!string.IsNullOrEmpty(actionName))
            {
                sourceAction.ActionName = actionName;
            }
            
            var parentActionType = FindParentActionType(targetNode);
            if (parentActionType != null)
            {
                sourceAction.ActionType = parentActionType.Value;
            }
        }
    
        SaveChanges();
        RefreshActions();
    }
    
    /// <summary>
    /// Cuts at the last " (" so a trailing count is dropped while earlier brackets stay, e.g. "Shot
    /// (left) (2)" becomes "Shot (left)". A title with no " (", or one starting with " (" where the
    /// index is 0, comes back whole.
    /// </summary>
    private static string ExtractActionNameFromTitle(string title)
    {
        if (string.IsNullOrEmpty(title))
            return null;
        
        int lastOpenParenIndex = title.LastIndexOf(" (");
        if (lastOpenParenIndex > 0)
        {
            return title.Substring(0, lastOpenParenIndex);
        }
        
        return title;
    }
    
    /// <summary>
    /// Checks ActionGroups before ActionGroupsByPlayer and returns the first group whose Children
    /// contains the node, compared with Contains. It returns null if neither collection holds the
    /// node.
    /// </summary>
    private ActionType? FindParentActionType(ActionGroupNode targetNode)
    {
        if (ActionGroups == null)
            return null;

        foreach (var actionGroup in ActionGroups)
        {
            if (actionGroup.Children != null && 
                actionGroup.Children.Contains(targetNode))
            {
                return actionGroup.ActionType;
            }
        }
        
        if (ActionGroupsByPlayer != null)
        {
            foreach (var actionGroup in ActionGroupsByPlayer)
            {
                if (actionGroup.Children != null && 
                    actionGroup.Children.Contains(targetNode))
                {
                    return actionGroup.ActionType;
                }
            }
        }
        
        return null;
    }
    
    
    
    /// <summary>
    /// Despite the name, this stores the given button in a field rather than returning it.
    /// </summary>
    public void GetCoachBoardOptionsButton(ToolbarToggleButtonControl toolbarToggleButton)
    {
        this.coachBoradOptionsButton = toolbarToggleButton;
    }
    

    /// <summary>
    /// A single static instance, so every DrawViewModel shares the same progress dialog state.
    /// </summary>
    public static VideoExportProgressDialogViewModel ProgressDialogViewModel = new();


    /// <summary>
    ///     Stores a single <c>AppSettings</c> key/value pair.
    /// </summary>
    internal static Action<string, string> StoreSpeedSetting = AppSettings.Set;

    private static readonly TimeSpan ZeroFrameRetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Keeps a decoded frame bitmap together with its time position.
    /// </summary>
    private sealed class PendingFrame
    {
        public readonly SKBitmap Bitmap;
        public readonly double Time;
        public PendingFrame(SKBitmap bitmap, double time)
        {
            Bitmap = bitmap;
            Time = time;
        }
    }

    public sealed record ExportFromSource(bool Playlists, object Drawings);

    private sealed record DrawnStyle(DrawingSymbol Symbol,
                                     Once.VideoAnalyser.UI.Views.Draw.Toolbar.DrawingToolCategory Category,
                                     SymbolTemplate DrawnWith,
                                     string StartKey,
                                     DrawingSymbol ToolStyle,
                                     string ToolKey);

    /// <summary>
    ///     True when the chip is already pinned or already present in this session's Recent row.
    /// </summary>
    private bool IsChipAlreadyInRecents(SymbolTemplate chip) =>
        chip != null && (PinnedRecentSymbols.Contains(chip) || SessionRecentSymbols.Contains(chip));

    /// <summary>
    /// Nothing changes when the picker yields null or an empty list.
    /// </summary>
    private async void PickFromDisk(ActionGroupNode node)
    {
        var newVideoActionsFromJson = await PickAndCreateVideoActionsFromDiskAsync();


        if (newVideoActionsFromJson is { Count: > 0 })
        {
            // The type falls back in order: the node's own type, then the type of the node's first
            // action, then Other.
            var currentActionType = node?.ActionType 
                                    ?? node?.Actions?.FirstOrDefault()?.ActionType
                                    ?? Once.VideoAnalyser.Infrastructure.Enums.ActionType.Other;
            var currentActionName = node?.Actions?.FirstOrDefault()?.ActionName;

            foreach (var action in newVideoActionsFromJson)
            {
                action.DBVideoAction.ActionType = currentActionType;

                // Names are only overwritten when the node's first action has one, so imported
                // names survive otherwise.
                if (currentActionName != null)
                {
                    action.DBVideoAction.ActionName = currentActionName;
                }

                action.IsSelected = true;
                // Each action is subscribed and added to both the view list and
                // Analysis.VideoActions, keeping the displayed actions and the stored analysis in
                // step.
                action.PropertyChanged += Vavm_PropertyChanged;
                Actions.Add(action);
                Analysis.VideoActions.Add(action.DBVideoAction);
            }


            // Filters, players and groups are rebuilt after all imports are added, so the new
            // actions appear in every grouping before SaveChanges persists them.
            ResetFilteredActions();
            RefreshActions();
            ClearPlayerList();
            ResetActionGroupsForFilter();

            SaveChanges();
        }
    }
}
