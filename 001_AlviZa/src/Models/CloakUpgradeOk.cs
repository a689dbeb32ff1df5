/*
 * Immutable record with value equality; Server and Reason are nullable, so callers must null-check
 * them.
 */
namespace AlviZa.Models;

public sealed record CloakUpgradeOk(bool Available, long Now, ApiServer? Server, string? Reason);
