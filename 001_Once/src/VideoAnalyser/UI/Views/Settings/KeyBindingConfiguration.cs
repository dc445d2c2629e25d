/*
 * Holds one binding from a command to a key gesture and converts between a command name and its
 * settings key, which is the name plus "_Tag". CreateKeyBindingFromText builds an instance from
 * stored text, and Equals compares settings keys case-insensitively together with gestures.
 */
using Avalonia.Input;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.Settings;

public class KeyBindingConfiguration : ViewModelBase
{

  private const string settingsNameSuffix = "_Tag";

  public string CommandName { get; set; }
  public string KeyName
  {
    get
    {
      return KeyGesture == null ? string.Empty : KeyGesture.ToString();
    }
  }

  public KeyGesture KeyGesture { get; set; }
  public string SettingsKey
  {
    get
    {
      if (string.IsNullOrEmpty(CommandName))
        return string.Empty;

      return $"{CommandName}{settingsNameSuffix}";
    }
    // Values that do not end in the suffix are ignored and leave CommandName unchanged. Replace
    // removes every occurrence, so "Play_Tag" becomes "Play".
    private set
    {
      if (!string.IsNullOrEmpty(value)
          && value.EndsWith(settingsNameSuffix))
      {
        CommandName = value.Replace(settingsNameSuffix, string.Empty);
      }
    }
  }

  public static KeyBindingConfiguration CreateKeyBindingFromText(string commandKeyFromSettings, string keyGestureName)
  {
    // Empty gesture text becomes Key.None with no modifiers. Text that KeyGesture.Parse cannot
    // read throws.
    return new KeyBindingConfiguration
    {
      SettingsKey = commandKeyFromSettings ?? string.Empty,
      KeyGesture = !string.IsNullOrEmpty(keyGestureName) ? KeyGesture.Parse(keyGestureName) : new KeyGesture(Key.None, KeyModifiers.None)
    };
  }

    public override bool Equals(object obj)
    {
      bool isEqual = false;
      if (obj != null && obj is KeyBindingConfiguration)
      {
        var comparedSetting = (KeyBindingConfiguration)obj;        

        // Both keys are lowercased, so "Play_Tag" and "play_tag" count as the same setting.
        if (this.SettingsKey.ToLower() == comparedSetting.SettingsKey.ToLower()
          && this.KeyGesture.Equals(comparedSetting.KeyGesture))
          isEqual = true;

      }

      return isEqual;
    }
}
