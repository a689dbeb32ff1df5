/*
 * Holds the remembered winning move for one fingerprint and restriction class, with its score,
 * counts, last-seen day, held duration, last tier and flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace AlviZa.Service.Vpn.Apc;

internal sealed record class MoveRecord
{
    /// <summary>On-disk record schema version.</summary>
    public const int SchemaVersion = 1;

    public required string FingerprintKey { get; init; }
    public required FingerprintStrength FingerprintStrength { get; init; }
    public required RestrictionClass RestrictionClass { get; init; }
    public required string WinningMoveId { get; init; }
    public required double Score { get; init; }
    /// <summary>
    /// Optional counters start at zero, LastTier at empty and Flags at an empty array; the required
    /// members must be set at creation.
    /// </summary>
    public int Successes { get; init; }
    public int Failures { get; init; }
    public required DateOnly LastSeenDay { get; init; }
    public int HeldDurationSec { get; init; }
    public string LastTier { get; init; } = string.Empty;
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();
}
