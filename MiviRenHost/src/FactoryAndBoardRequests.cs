/*
 * Declares immutable records that carry input for factory loop decisions, work cancellation,
 * knowledge sources and edges, and board card changes, plus one response pairing a launch with its
 * mission.
 */
using VelleraHQ.ServiceDefaults;
using Microsoft.AspNetCore.Diagnostics;
using MiviRen;
using MiviRen.Models;
using MiviRen.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace MiviRen.Host;

/// <summary>
/// Both LandMissions and Squash default to true unless given.
/// </summary>
public record FactoryLoopDecisionRequest(bool Approved, string? Notes = null, bool LandMissions = true, bool Squash = true);
public record FactoryCancelWorkRequest(string? Reason = null);
public record FactoryKnowledgeSourceRequest(string Path, string? Name = null, bool Recursive = true);
public record FactoryKnowledgeSourceStateRequest(bool Enabled);
/// <summary>
/// Confidence defaults to 1.0, and these records do no range check on it.
/// </summary>
public record FactoryKnowledgeEdgeRequest(string FromKnowledgeId, string ToKnowledgeId, string Relation = "related_to", string? Evidence = null, double Confidence = 1.0);

public record CreateBoardCardRequest(string Title, string? Detail = null, BoardStage Stage = BoardStage.Backlog, string? AssignedRoleId = null);
public record MoveBoardCardRequest(BoardStage Stage);
/// <summary>
/// Both members are optional and default to null.
/// </summary>
public record EditBoardCardRequest(string? Title = null, string? Detail = null);
public record LaunchCreatedResponse(WorkspaceLaunch Launch, Mission Mission);
