/*
 * Declares two enums whose default values, Inbox and None, are both zero.
 */
namespace MiviRen.Host;

public enum SpecStage
{
    Inbox,
    Accepted,
    InProgress,
    NeedsReview,
    NeedsYou,
    Shipped,
    Rejected
}

public enum SpecStep
{
    None,
    Triage,
    Plan,
    Build,
    Test,
    Validate,
    Fix,
    Merge,
    Deploy
}
