/*
 * Immutable record holding a trial key, plan code, day count and issued flag.
 */
namespace AlviZa.Models;

public sealed record TrialOk(string Key, string Plan, int DurationDays, bool AlreadyIssued);
