using MiviRen.Models;
using MiviRen.Store;

namespace MiviRen.Services;

/// <summary>
/// Login, Host and Detail are plain strings, not nullable, so absent values are given as strings.
/// </summary>
public sealed record GitHubCliStatus(
    bool Installed,
    bool Authenticated,
    string Login,
    string Host,
    string Detail);
