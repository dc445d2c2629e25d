namespace Once.Drawing.Timeline;

/// <summary>How a keyed value travels from one key to the next.</summary>
public enum KeyInterpolation { Linear, Hold, Step, EaseIn, EaseOut, Bezier }

/// <summary>The kind of value a property track keys.</summary>
public enum PropertyValueKind { Float, Point, Size, Color, Bool, Text, Action }

/// <summary>What the playhead asks of the player after a transition.</summary>
public enum PlayheadCommand { None, Play, HoldFrame }

/// <summary>What the player's transport is doing. A playing transport is the interactive one the playhead follows.</summary>
public enum Transport { Idle, Playing, Paused, Ended, Interactive = Playing }

/// <summary>How the symbols timeline is drawn.</summary>
public enum TimelineLook { Basic, Electronic, Window }

/// <summary>What the rail beside each timeline row shows.</summary>
public enum TimelineRail { Icon, Thumbnail }

/// <summary>What the top ruler of the timeline counts.</summary>
public enum TimelineRuler { Presentation, VideoClock }
