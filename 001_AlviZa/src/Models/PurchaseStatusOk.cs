/*
 * Immutable record of three strings (Status, Key, Tariff), compared by value rather than
 * reference.
 */
namespace AlviZa.Models;

public sealed record PurchaseStatusOk(string Status, string Key, string Tariff);
