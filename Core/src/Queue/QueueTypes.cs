/*
 * Defines the value sets for queue jobs, exports, hot folders, page sources and words. Every
 * member has an explicit number, so reordering or inserting members leaves existing numbers
 * unchanged.
 */
using System;

namespace Core.Queue;

public enum ExportState
{
    Pending = 0,
    Written = 1,
    Empty = 2,
    Locked = 3,
    Failed = 4,
}

/// <summary>
/// Each flag is a distinct power of two, so risks combine with bitwise OR. For example, JavaScript
/// | Encryption is 5, and None (0) is the empty set.
/// </summary>
[Flags]
public enum FilingRisks
{
    None = 0,
    JavaScript = 1,
    EmbeddedFiles = 2,
    Encryption = 4,
    FormFields = 8,
}

public enum HotFolderAfterSuccess
{
    Keep = 0,
    Move = 1,
    Delete = 2,
}

public enum HotFolderPause
{
    None = 0,
    NeedsBusiness = 1,
    TrialCap = 2,
}

public enum HotFolderPlacement
{
    Global = 0,
    BesideOriginal = 1,
    Folder = 2,
}

public enum HotFolderProblem
{
    Missing = 0,
    Unreadable = 1,
}

public enum JobFailure
{
    Unreadable = 0,
    CannotRead = 1,
    FileNotFound = 2,
    Encrypted = 3,
    RecognitionUnavailable = 4,
    ModelsDeclined = 5,
    CannotWriteOutput = 6,
    NeedsBusiness = 7,
    Interrupted = 8,
    Unexpected = 9,
}

public enum JobOrigin
{
    Scan = 0,
}

public enum JobPriority
{
    User = 0,
    Background = 1,
}

public enum JobState
{
    Queued = 0,
    Processing = 1,
    Done = 2,
    Failed = 3,
    Cancelled = 4,
    AlreadySearchable = 5,
}

public enum PageSource
{
    TextLayer = 0,
    Recognized = 1,
}

/// <summary>
/// Numbering starts at 1, so default(WordKind) is 0, which matches no named member.
/// </summary>
public enum WordKind
{
    Word = 1,
    Number = 2,
    Identifier = 3,
}
