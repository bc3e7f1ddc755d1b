namespace MiviRen.Host;

/// <summary>
/// Which agent CLI and model run one step (triage, plan, build, test, validate, fix) of a
/// dark-factory spec, and how many tries it gets. Stored in the policy JSON.
/// </summary>
public sealed class FactoryStepRoute
{
    public string Step { get; set; } = "";
    /// <summary><c>claude</c> or <c>codex</c>.</summary>
    public string Agent { get; set; } = "claude";
    /// <summary>"" = the CLI's default model.</summary>
    public string Model { get; set; } = "";
    public int Tries { get; set; } = 1;
}

/// <summary>
/// One checkpoint check of a dark-factory policy. Validator-only checks run after the
/// validator approves and are never shown to the fixer.
/// </summary>
public sealed class FactoryCheckSpec
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Shell command; "" = nothing to run.</summary>
    public string Command { get; set; } = "";
    public bool ValidatorOnly { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// A holdout scenario: kept from the builder, shown only to the validator.
/// </summary>
public sealed record FactoryHoldout : MiviRen.Store.IEntity
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
