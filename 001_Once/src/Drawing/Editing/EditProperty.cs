using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Editing;

/// <summary>
/// A typed, keyed value the editor can list and change without knowing its owner. Key identifies
/// the value, while Name is the display text and can be changed.
/// </summary>
public abstract class EditProperty
{
    protected abstract object? GetValueObject();
    protected abstract void SetValueObject(object? value);

    protected EditProperty(EditPropertyKind kind, string key, string name)
    {
        Kind = kind;
        Key = key;
        Name = name;
    }

    public EditPropertyKind Kind { get; }

    public string Key { get; }
    public string Name { get; set; }

    // Localization key for the label.
    public string? LabelKey { get; set; }

    public EditGroup Group { get; init; }

    public bool Placement { get; init; }

    // Reflection-free access for code that does not know the concrete
    // EditProperty<T>.
    public object? GetBoxed() => GetValueObject();
    /// <summary>
    /// A value of the wrong type is silently ignored by EditProperty&lt;T&gt;, and it is dropped
    /// entirely by actions.
    /// </summary>
    public void SetBoxed(object? value) => SetValueObject(value);
}

public class EditProperty<T> : EditProperty
{
    private readonly Func<T> _get;
    private readonly Action<T> _set;

    public EditProperty(EditPropertyKind kind, string key, string name,
        Func<T> get, Action<T> set) : base(kind, key, name)
    {
        _get = get;
        _set = set;
    }

    public T Value { get => _get(); set => _set(value); }

    protected override object? GetValueObject() => _get();

    protected override void SetValueObject(object? value)
    {
        // Null never matches the pattern here, so it is ignored even when T is nullable.
        if (value is T typed)
        {
            _set(typed);
        }
    }
}

public sealed class NumberEditProperty : EditProperty<float>
{
    public NumberEditProperty(string key, string name, Func<float> get, Action<float> set,
        float min, float max, IReadOnlyList<float>? presets = null)
        : base(EditPropertyKind.Number, key, name, get, set)
    {
        Min = min;
        Max = max;
        Presets = presets;
    }

    public float Min { get; }
    public float Max { get; }

    // Quick-pick values the UI offers alongside free entry.
    public IReadOnlyList<float>? Presets { get; }

    // How the value is displayed and scrubbed.
    public NumberUnit Unit { get; init; }
}

public sealed class EnumEditProperty : EditProperty<string>
{
    public EnumEditProperty(string key, string name, Func<string> get, Action<string> set,
        IReadOnlyList<string> options, bool structural = false, bool keyable = false,
        bool orderedKeys = false, bool valueLabelCatalog = false, bool valuesAreFonts = false)
        : base(EditPropertyKind.Enum, key, name, get, set)
    {
        Options = options;
        Structural = structural;
        Keyable = keyable;
        OrderedKeys = orderedKeys;
        ValueLabelCatalog = valueLabelCatalog;
        ValuesAreFonts = valuesAreFonts;
    }

    // The options keep their catalog order (not sorted for display).
    public bool OrderedKeys { get; }

    // The option labels are label keys of their own.
    public bool ValueLabelCatalog { get; }

    // The options are font family names, shown in their own font.
    public bool ValuesAreFonts { get; }

    public IReadOnlyList<string> Options { get; }

    /// <summary>
    /// Keys elsewhere that share this enum across drawing kinds; it is carried unchanged by
    /// Prefixed.
    /// </summary>
    public IReadOnlyCollection<string>? KeysAcrossKinds { get; init; }

    // Per-option display labels; transport keeps the raw option keys.
    public Func<string, string>? Display { get; init; }

    public bool Keyable { get; }

    public bool Structural { get; }
}

// An action the user runs directly rather than scrubbing. It has no value
// to get or set.
public sealed class ActionEditProperty(string key, string name, Action run) : EditProperty(EditPropertyKind.Action, key, name)
{
    public Action Run { get; } = run;

    // Keys of the properties the action affects.
    public IReadOnlyList<string>? AffectedKeys { get; init; }

    protected override object? GetValueObject() => null;
    protected override void SetValueObject(object? value) { }
}

// Another property's value under a caller-chosen key and name.
public sealed class ForwardingEditProperty : EditProperty
{
    private readonly EditProperty _inner;

    public ForwardingEditProperty(EditProperty inner, string key, string name)
        : base(inner.Kind, key, name) => _inner = inner;

    protected override object? GetValueObject() => _inner.GetBoxed();
    protected override void SetValueObject(object? value) => _inner.SetBoxed(value);
}

public static class EditProperties
{
    // The property under another owner's key. The caller's prefixes go in
    // front of the inner key and name; the getter and setter bind through the
    // inner property untouched. Null group keeps the inner one; the
    // localization key is kept only when the name is not prefixed.
    public static EditProperty Prefixed(EditProperty property, string keyPrefix, string namePrefix = "",
        EditGroup? group = null)
    {
        // Plain concatenation adds no separator, so the caller's prefix must include one if keys
        // must not collide. Example: "arrow." + "width" gives "arrow.width".
        var key = keyPrefix + property.Key;
        var name = namePrefix + property.Name;
        var resolvedGroup = group ?? property.Group;
        // A prefixed name no longer matches the localized label, so the label key is dropped.
        var labelKey = namePrefix.Length == 0 ? property.LabelKey : null;
        // Order matters: the specific subclasses must come before the EditProperty<T> arms, or
        // those arms would match them first and lose Min, Options and Palette. Kinds not listed
        // fall back to forwarding through the boxed accessors.
        return property switch
        {
            NumberEditProperty n => new NumberEditProperty(key, name, () => n.Value, v => n.Value = v, n.Min, n.Max, n.Presets)
            {
                Unit = n.Unit,
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            EnumEditProperty e => new EnumEditProperty(key, name, () => e.Value, v => e.Value = v, e.Options, e.Structural, e.Keyable)
            {
                Display = e.Display,
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
                KeysAcrossKinds = e.KeysAcrossKinds,
            },
            ColorEditProperty c => new ColorEditProperty(key, name, () => c.Value, v => c.Value = v, c.Palette)
            {
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            ActionEditProperty a => new ActionEditProperty(key, name, a.Run)
            {
                AffectedKeys = a.AffectedKeys is null ? null : PrefixAll(a.AffectedKeys, keyPrefix),
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            EditProperty<float> f => new EditProperty<float>(property.Kind, key, name, () => f.Value, v => f.Value = v)
            {
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            EditProperty<bool> b => new EditProperty<bool>(property.Kind, key, name, () => b.Value, v => b.Value = v)
            {
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            EditProperty<string> s => new EditProperty<string>(property.Kind, key, name, () => s.Value, v => s.Value = v)
            {
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            EditProperty<SKColor> color => new EditProperty<SKColor>(property.Kind, key, name, () => color.Value, v => color.Value = v)
            {
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
            _ => new ForwardingEditProperty(property, key, name)
            {
                LabelKey = labelKey,
                Group = resolvedGroup,
                Placement = property.Placement,
            },
        };
    }

    // Affected keys ride along with prefixed actions, so the prefix must
    // reach every key.
    private static IReadOnlyList<string> PrefixAll(IReadOnlyList<string> keys, string prefix)
    {
        var result = new string[keys.Count];
        for (var i = 0; i < keys.Count; i++)
        {
            result[i] = prefix + keys[i];
        }

        return result;
    }
}

public sealed class ColorEditProperty : EditProperty<SKColor>
{
    public ColorEditProperty(string key, string name, Func<SKColor> get, Action<SKColor> set,
        IReadOnlyList<NamedColor>? palette = null)
        : base(EditPropertyKind.Color, key, name, get, set)
    {
        Palette = palette;
    }

    // Named swatches offered above the custom picker.
    public IReadOnlyList<NamedColor>? Palette { get; }
}
