/*
 * Records for showing stats: named groups of lines, each an id, name and text value.
 */
namespace AionDpsMeter.Services.Models;

public sealed record StatLine(ushort Id, string Name, string Value);

public sealed record StatGroup(string Name, IReadOnlyList<StatLine> Lines);
