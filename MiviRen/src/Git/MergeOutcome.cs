namespace MiviRen.Git; public record MergeOutcome(bool Merged, bool Conflicted, string Detail);
