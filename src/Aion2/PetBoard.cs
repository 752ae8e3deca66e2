using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDpsMeter.Services.Aion2;

// One row of the pet board.
public sealed record PetRow(PetInfo Pet, PetState State, bool SeenHere)
{
  /// <summary>Drops seen in play for this pet, beyond the catalogue.</summary>
  public IReadOnlyList<SeenDrop> Seen { get; init; } = Array.Empty<SeenDrop>();

  /// <summary>Every monster known to drop it: the catalogue's and those seen.</summary>
  public IEnumerable<int> DropperIds => Pet.Droppers.Select(d => d.NpcId)
    .Union(Seen.Select(s => s.NpcId));
}

/// <summary>Souls one pet gained between two snapshots, and whether it was unlocked.</summary>
public sealed record PetGain(int PetId, int Souls, bool Unlocked);

public static class PetBoard
{
  /// <summary>
  ///   Every pet in the catalogue, plus any already owned, ordered by name.
  /// </summary>
  public static IReadOnlyList<PetRow> Rows(PetCatalog catalog, PetCollection collection,
    IReadOnlySet<int> npcsHere, SoulDrops? drops = null)
  {
    // PetId must be unique in the snapshot; ToDictionary throws on a duplicate.
    Dictionary<int, PetState> states = collection.Snapshot().ToDictionary(s => s.PetId);
    // Union drops duplicate ids; owned pets outside the catalogue join only at level 1 or above.
    return catalog.All.Select(p => p.Id)
      .Union(states.Keys.Where(id => states[id].Level > 0))
      .Select(id =>
      {
        PetInfo pet = catalog.Get(id);
        var row = new PetRow(pet, states.GetValueOrDefault(id) ?? new PetState(id, 0, 0, 0), false)
          { Seen = drops?.ForPet(pet) ?? Array.Empty<SeenDrop>() };
        // Set after Seen, because DropperIds includes seen drops; an empty Seen would miss them.
        return row with { SeenHere = row.DropperIds.Any(npcsHere.Contains) };
      })
      .OrderBy(r => r.Pet.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
  }

  public static IReadOnlyList<PetRow> Apply(IEnumerable<PetRow> rows,
    string genus, bool onlyMissing, bool notMax, bool onlyHere, string search)
  {
    // A null search matches everything, like an empty one.
    string q = search?.Trim() ?? string.Empty;
    return rows
      .Where(r => string.IsNullOrEmpty(genus) || r.Pet.Genus == genus)
      .Where(r => !onlyMissing || r.State.Level == 0)
      .Where(r => !notMax || !r.State.IsMax)
      .Where(r => !onlyHere || r.SeenHere)
      .Where(r => q.Length == 0 || r.Pet.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || r.Pet.Droppers.Any(d => d.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
        || r.Seen.Any(d => d.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
      .ToList();
  }

  /// <summary>
  ///   Pets that still need souls, fewest missing first; those with no
  ///   known dropper go last.
  /// </summary>
  public static IReadOnlyList<PetRow> ClosestToNextLevel(IEnumerable<PetRow> rows)
    => rows.Where(r => !r.State.NeedsNoMore)
      .OrderBy(r => r.Pet.Droppers.Count == 0 && r.Seen.Count == 0)
      .ThenBy(r => r.State.Missing)
      .ThenBy(r => r.Pet.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

  /// <summary>
  ///   What changed between two snapshots, pet by pet: souls gained and
  ///   pets newly unlocked. Without an earlier snapshot there is nothing.
  /// </summary>
  public static IReadOnlyList<PetGain> Gains(IReadOnlyList<PetState> before, IReadOnlyList<PetState> after)
  {
    // With no baseline, every owned pet would count as unlocked, so nothing is reported.
    if (before.Count == 0) return Array.Empty<PetGain>(); // No baseline yet.

    // PetId must be unique here; ToDictionary throws on a duplicate.
    Dictionary<int, PetState> old = before.ToDictionary(s => s.PetId);
    var gains = new List<PetGain>();
    foreach (PetState s in after)
    {
      // A pet absent before counts as level 0, so it can show as unlocked.
      PetState o = old.GetValueOrDefault(s.PetId) ?? new PetState(s.PetId, 0, 0, 0);
      // Compares Invested totals over level and souls plus unregistered picks, not raw Souls
      // alone.
      int gained = PetState.Invested(s.Level, s.Souls) + s.Picked
                 - PetState.Invested(o.Level, o.Souls) - o.Picked;
      bool unlocked = o.Level == 0 && s.Level > 0;
      // A newly unlocked pet whose total fell still reports, with 0 souls.
      if (gained > 0 || unlocked) gains.Add(new PetGain(s.PetId, Math.Max(0, gained), unlocked));
    }
    return gains;
  }

  public static string ProgressText(PetState state)
  {
    if (state.IsMax) return "Nivel máximo";
    string goal = state.Level == 0 ? "conseguirla" : $"nivel {state.Level + 1}";
    if (state.Picked == 0)
      return $"{state.Souls}/{state.Need} almas · faltan {state.Missing} para {goal}";
    // Registered and unregistered souls are shown apart.
    string mixed = $"{state.Souls} registradas + {state.Picked} sin registrar";
    // Enough souls for the goal once registered, so it asks to register instead of counting.
    return state.CanLevelUp
      ? mixed + ": regístralas en la colección del juego para " + goal
      : $"{mixed} = {state.Progress}/{state.Need} · faltan {state.Need - state.Progress} para {goal}";
  }
}

/// <summary>
///   A monster that drops a pet.
/// </summary>
public sealed record PetDropper(int NpcId, string Name, int Level, bool Named);
