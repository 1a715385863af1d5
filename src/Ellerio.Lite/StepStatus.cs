namespace Ellerio.Lite;

/// <summary>
/// What a step reports about itself, apply or revert.
/// <list type="bullet">
///     <item>
///     state was changed: wrote a file, a registry value, a setting
///     </item>
///     <item>
///     already the way it should be: nothing was written. Reverting this
///     removes nothing, because this tool did not create it
///     </item>
///     <item>
///     not a file you write: a flag the game adds at launch, or a
///     per-machine setting. Say so, and how to do it, instead of writing a
///     file nothing reads
///     </item>
///     <item>
///     tried and failed. Nothing else runs behind a step that did not
///     settle
///     </item>
///     <item>
///     a value already existed that is not one Ellerio LITE wrote. Left
///     alone, and named, instead of being read or replaced
///     </item>
/// </list>
/// </summary>
public enum StepStatus { Changed, Unchanged, Manual, Failed, Conflict }
