/*
 * Resolves display names for action categories. A name comes from the project's action
 * configuration when one is found and it supplies one; otherwise a localized default is used, and
 * the enum name is used when that default is empty. Overloads taking an id look the configuration
 * up first. The statistic overloads cast an integer id to ActionType before resolving. Category
 * settings and event lists use different localization keys.
 */
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.Infrastructure.Enums;

public static class ActionTypeHelper
{
    public static string GetLegacyGlobalActionTypeLabel(ActionType actionType)
    {
        // Reads the app setting named after the enum, for example "ActionTypeLabel_Attacking". An
        // empty value is turned into null so that callers can chain it with ??.
        string label = AppSettings.Get("ActionTypeLabel_" + actionType.ToString());
        return string.IsNullOrEmpty(label) ? null : label;
    }

    public static string GetDefaultActionTypeLabel(ActionType actionType)
    {
        string label = actionType switch
        {
            ActionType.Attacking => Labels.GetLabel("ExportToFile_Label8"),
            ActionType.Defending => Labels.GetLabel("ExportToFile_Label9"),
            ActionType.Other => Labels.GetLabel("ExportToFile_Label10"),
            _ => null,
        };
        // Values with no case, or a missing localized string, fall back to the enum's own name, so
        // the result is never empty.
        return string.IsNullOrEmpty(label) ? actionType.ToString() : label;
    }

    public static DBActionConfiguration FindConfiguration(string actionConfigurationId)
    {
        if (string.IsNullOrEmpty(actionConfigurationId)) return null;
        // A missing repository, a failed lookup and an exception all give null, which the label
        // methods treat as having no configuration.
        try
        {
            return VideoAnalyserApplication.ActionConfigRepo?.GetById(actionConfigurationId);
        }
        catch
        {
            return null;
        }
    }

    public static string GetActionTypeLabel(ActionType actionType, DBActionConfiguration configuration)
    {
        // The configured name wins even when it is empty. Only a null name falls back to the
        // default label.
        return configuration?.GetCategoryName(actionType) ?? GetActionTypeLabel(actionType);
    }

    /// <summary>
    /// Получает название категории с учетом конфигурации проекта
    /// </summary>
    public static string GetActionTypeLabel(ActionType actionType, string actionConfigurationId)
    {
        return GetActionTypeLabel(actionType, FindConfiguration(actionConfigurationId));
    }

    /// <summary>
    /// Получает локализованное название категории (без учета конфигурации проекта)
    /// </summary>
    public static string GetActionTypeLabel(ActionType actionType)
    {
        return GetDefaultActionTypeLabel(actionType);
    }

    public static string GetActionTypeLabelForProjectStatistic(int categoryId, DBActionConfiguration configuration)
    {
        // Ids outside the enum are still cast, so the default path returns their numeric text; for
        // example, 7 gives "7".
        return configuration?.GetCategoryName((ActionType)categoryId) ?? GetActionTypeLabelForProjectStatistic(categoryId);
    }

    public static string GetActionTypeLabelForProjectStatistic(int categoryId)
    {
        return GetDefaultActionTypeLabel((ActionType)categoryId);
    }

    /// <summary>
    /// Название категории в списках событий (они называются по-другому, чем в настройках категорий).
    /// </summary>
    public static string GetActionTypeListLabel(ActionType actionType, DBActionConfiguration configuration)
    {
        // This uses the same configured name as the settings label. Only the fallback differs,
        // using the event-list keys.
        return configuration?.GetCategoryName(actionType) ?? GetActionTypeListLabel(actionType);
    }

    /// <summary>
    /// Название категории в списках событий (они называются по-другому, чем в настройках категорий).
    /// </summary>
    public static string GetActionTypeListLabel(ActionType actionType, string actionConfigurationId)
    {
        return GetActionTypeListLabel(actionType, FindConfiguration(actionConfigurationId));
    }

    public static string GetActionTypeListLabel(ActionType actionType)
    {
        string label = actionType switch
        {
            ActionType.Attacking => Labels.GetLabel("PreviewAttacking"),
            ActionType.Defending => Labels.GetLabel("PreviewDefending"),
            ActionType.Other => Labels.GetLabel("PreviewStoppages"),
            _ => null,
        };
        return string.IsNullOrEmpty(label) ? actionType.ToString() : label;
    }
}
