/*
 * A named total with its count and an optional icon.
 */
namespace AionDpsMeter.Services.Models;

public sealed record HistoryAmount(string Name, long Amount, int Count, string? Icon = null);
