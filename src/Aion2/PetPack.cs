using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDpsMeter.Services.Aion2;

public sealed record NearbyPet(
  PetInfo Pet, PetState State, string Monster,
  double? Metres, double? Bearing, bool Live);

/// <summary>
///   Pets you could be earning right now: what drops them where you stand, and
///   what is spawned in the zone around you.
/// </summary>
public static class NearbyPets
{
  /// <summary>How far, in world units, to look for unkilled droppers.</summary>
  public const double PackRadius = 30000;

  /// <summary>Closest few that still need souls; ties by name so they do not jump about.</summary>
  public static IReadOnlyList<NearbyPet> Find(PetCatalog catalog,
    IReadOnlyDictionary<int, PetState> states, PlayerFix? player,
    IReadOnlyList<LiveMob> mobs, GameData? pack, int mapId, int max = 3)
  {
    Dictionary<int, NearbyPet> best = [];

    // A pet with no state counts as unowned with nothing collected.
    PetState State(int pet) => states.GetValueOrDefault(pet) ?? new PetState(pet, 0, 0, 0);

    void Offer(PetInfo pet, PetDropper dropper, float x, float y, bool live)
    {
      PetState st = State(pet.Id);
      if (st.NeedsNoMore) return; // Max: nothing it gives matters.

      var metres = (double?)null; var bearing = (double?)null;
      if (player is not null)
      {
        double dx = x - player.X, dy = y - player.Y;
        // World units are divided by 100 for metres: an offset of 3000 by 4000 units is 5000
        // units, or 50 m.
        metres = Math.Sqrt(dx * dx + dy * dy) / 100.0;
        // In degrees from -180 to 180; 90 points along +Y.
        bearing = Math.Atan2(dy, dx) * 180 / Math.PI; // 0 = East
      }

      var candidate = new NearbyPet(pet, st, dropper.Name, metres, bearing, live);
      // Keep the nearest source per pet; live beats a spawn at the same distance.
      if (!best.TryGetValue(pet.Id, out NearbyPet? cur) || Better(candidate, cur))
        best[pet.Id] = candidate;
    }

    // 1) What drops it right now, where it stands.
    foreach (LiveMob m in mobs)
      if (catalog.DropperOf(m.NpcId) is (var p, var d))
        Offer(p, d, m.X, m.Y, true);

    // 2) And what drops it up the road: compiled spawn points for every
    // dropper in the zone, not just currently-loaded ids.
    if (player is not null && pack is not null)
      foreach (PetInfo p in catalog.All)
      {
        // Skipped before walking its spawns; Offer would drop it anyway.
        if (State(p.Id).NeedsNoMore) continue;
        foreach (PetDropper d in p.Droppers)
          foreach ((float x, float y) in pack.SpawnsOf(d.NpcId, mapId))
          {
            // Cheap square test before the square root, so far spawns cost no Sqrt; PackRadius is
            // 300 m.
            if (Math.Abs(x - player.X) > PackRadius ||
                Math.Abs(y - player.Y) > PackRadius) continue;
            double dx = x - player.X, dy = y - player.Y;
            if (Math.Sqrt(dx * dx + dy * dy) <= PackRadius)
              Offer(p, d, x, y, false);
          }
      }

    // Without a player fix every Metres is null and sorts last, so order falls to Missing and
    // name.
    return best.Values
      .OrderBy(n => n.Metres ?? double.MaxValue)
      .ThenBy(n => n.State.Missing) // Tie: the one it is closest behind
      .ThenBy(n => n.Pet.Name, StringComparer.CurrentCultureIgnoreCase)
      .Take(max).ToList();
  }

  /// <summary>Closer by more than half a metre wins; else live beats a spawn.</summary>
  private static bool Better(NearbyPet a, NearbyPet b)
  {
    // If either distance is unknown, only live against spawn decides.
    if (a.Metres is double x && b.Metres is double y && Math.Abs(x - y) > 0.5)
      return x < y;
    return a.Live && !b.Live;
  }
}
