using Once.Drawing.Timeline;

namespace Once.Drawing.Editing;

// One scrubbable value.
public sealed record DragValue(string Key, Func<PropertyValue> Read, Action<PropertyValue> Write);
