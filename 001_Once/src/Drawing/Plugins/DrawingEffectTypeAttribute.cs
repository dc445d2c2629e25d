/*
 * Tags an effect class with a key and a display name, stored as given and exposed read-only.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Once.Drawing.Effects
{
    /// <summary>
    /// Inherited is false, so subclasses of a tagged class do not carry its tag.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DrawingEffectTypeAttribute : Attribute
    {
        public DrawingEffectTypeAttribute(string key, string displayName)
        {
            Key = key;
            DisplayName = displayName;
        }

        public string Key { get; }

        public string DisplayName { get; }
    }
}
