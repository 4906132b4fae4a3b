/*
 * Holds one stored test run as an immutable record of its verdict, images and review data, plus a
 * one-line text summary built from its flags.
 */
using System.Text.Json.Nodes;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Chat.Storage;

/// <summary>One run of one specced test: current verdict + images.</summary>
public sealed record SimRun(
    string TestId, string Description, string RunId, string Commit, DateTime Ts, double DiffPct,
    bool Pass, bool IsNew, bool SizeMismatch, bool Skipped, string Kind, string? Error,
    byte[]? BaselinePng, byte[] SnapshotPng, byte[]? DiffPng, string? BaselineSha,
    string? Design, string? DesignVerdict, string? DesignNote, string? ReviewedBy,
    IReadOnlyList<SimReviewNote> ReviewNotes)
{
    /// <summary>
    /// The status check goes Skipped first, then IsNew, then Pass; otherwise it prints FAIL with
    /// three decimals, so DiffPct 1.23456 shows "FAIL 1.235%". Suffixes are added only for fields
    /// that are set, and a Design with no verdict shows "not compared".
    /// </summary>
    public string Summary =>
        TestId + " · " + (Skipped ? "skipped" : IsNew ? "new (no baseline)" : Pass ? "pass" : $"FAIL {DiffPct:0.000}%")
        + (SizeMismatch ? " · size changed" : "") + (Design is null ? "" : " · design " + (DesignVerdict ?? "not compared"))
        + (ReviewedBy is null ? "" : " · last reviewed by " + ReviewedBy) + (Error is null ? "" : " · error: " + Error);
}
