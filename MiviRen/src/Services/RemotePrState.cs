/*
 * Known states of a remote pull request, with Unknown first.
 */
namespace MiviRen.Services;

public enum RemotePrState
{
    Unknown,
    Open,
    Merged,
    Closed,
}
