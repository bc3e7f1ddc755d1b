/*
 * Enumerations for the director: how a decision proceeds, what kind it is, and integration
 * outcomes.
 */
namespace MiviRen.Director;

public enum DecisionFlow
{
    Continue,
    Wait,
    Stop,
}

public enum DirectorDecisionType
{
    Plan,
    Assign,
    Review,
    Test,
    Rework,
    Wait,
    Block,
    AskUser,
    Finalize,
    Cancel,
}

public enum IntegrationResult
{
    Integrated,
    Conflict,
    NoChanges,
    Skipped,
}
