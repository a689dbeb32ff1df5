/*
 * Immutable record grouping an OrderId, a PayUrl string and an integer Amount.
 */
namespace AlviZa.Models;

public sealed record PurchaseCreateOk(string OrderId, string PayUrl, int Amount);
