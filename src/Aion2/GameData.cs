/*
 * Parses a JSON game-data document into a read-only snapshot of maps, pets and NPC spawn points,
 * then answers lookups over it. Parse checks the version first, validates each map, and fills
 * dictionaries keyed by numeric ids, skipping entries whose keys aren't integers. Spawns are
 * stored per NPC, then per world. World, SpawnsOf and NpcsIn only read these dictionaries,
 * returning null or empty results for unknown ids.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AionDpsMeter.Services.Aion2;

// Datos de juego: catálogo de mapas, catálogo de mascotas con sus dropeos, y
// posiciones de spawn de los NPCs del juego por mapa.
public sealed class GameData
{
    public required string Version { get; init; }

    // wid → mapa (datos del cliente del juego + nombre y grupo localizados).
    public required IReadOnlyDictionary<int, GameWorld> Worlds { get; init; }

    // id de mascota → ficha.
    public required IReadOnlyDictionary<int, GamePet> Pets { get; init; }

    // npcId → (worldId → posiciones de spawn en (x, y) del radar).
    public required IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<(float X, float Y)>>> Spawns { get; init; }

    /// <summary>
    /// Returns null both for unknown ids and for maps that Parse discarded during validation.
    /// </summary>
    public GameWorld? World(int id) => Worlds.GetValueOrDefault(id);

    /// <summary>
    /// Two-level lookup: an unknown NPC and an NPC with no spawns in that world both yield an empty
    /// array rather than null.
    /// </summary>
    public IReadOnlyList<(float X, float Y)> SpawnsOf(int npcId, int worldId) =>
        Spawns.TryGetValue(npcId, out var byWorld) && byWorld.TryGetValue(worldId, out var at)
            ? at
            : Array.Empty<(float X, float Y)>();

    // NPCs que el juego sitúa en un mapa.
    public IReadOnlySet<int> NpcsIn(int worldId) =>
        Spawns.Where(kv => kv.Value.ContainsKey(worldId)).Select(kv => kv.Key).ToHashSet();

    /// <summary>
    /// Needs exactly eight ASCII digits, so "12345678" passes while "1234567" and null fail.
    /// </summary>
    public static bool IsVersion(string? version) => version is { Length: 8 } && version.All(char.IsAsciiDigit);

    // Sólo se aceptan rutas de imagen con la convención fijada.
    private static readonly Regex ImagePath = new(@"^(mapas|mascotas)/\d{1,9}\.webp$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern is anchored at both ends, so "mapas/42.webp" passes while "mapas/../42.webp" or
    /// "otros/1.webp" fail; null is rejected before matching.
    /// </summary>
    public static bool IsImagePath(string? path) => path is not null && ImagePath.IsMatch(path);

    /// <summary>
    /// Matching is case-sensitive, and unknown keys pass through unchanged, so "HPMAX" comes back
    /// as is.
    /// </summary>
    public static string StatName(string stat) => stat switch
    {
        "hpmax" => "Vida máx.",
        "spmax" => "PM máx.",
        "critical" => "Crítico",
        "criticalresist" => "Resist. crítico",
        "str" => "Fuerza",
        "agi" => "Agilidad",
        "dex" => "Destreza",
        "con" => "Constitución",
        "accuracy" => "Precisión",
        "evasion" => "Evasión",
        "groundvehiclespeed" => "Vel. montura",
        "vehiclesprintcost" => "Coste de sprint",
        _ => stat,
    };

    // null si el documento no es reconocible (versión ≠ 8 dígitos o formato
    // inválido); los mapas con sectores o imagen fuera de convención se descartan.
    public static GameData? Parse(string json)
    {
        // A missing required property, a wrong value kind, an unparsable number or a too-short
        // array throws one of the caught exceptions, and the whole document becomes null.
        try
        {
            // Disposing the document frees its buffers, so every value is copied out with
            // GetString or a numeric getter before returning.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var version = root.GetProperty("version").GetString();
            if (!IsVersion(version)) return null;

            var worlds = new Dictionary<int, GameWorld>();
            foreach (var world in root.GetProperty("worlds").EnumerateObject())
            {
                // A non-numeric map key drops only that map, not the document.
                if (!int.TryParse(world.Name, out var id)) continue;
                var sectors = world.Value.GetProperty("sectors").EnumerateArray()
                    .Select(v => v.GetDouble()).ToArray();
                var image = world.Value.TryGetProperty("image", out var imgEl) ? imgEl.GetString() : null;
                // Sectors need exactly five numbers: the third and fourth at least 1, since they
                // become ints, and the fifth positive. Any other shape, or a non-conforming image,
                // skips this map.
                if (sectors.Length != 5 || sectors[2] < 1 || sectors[3] < 1 || sectors[4] <= 0 || !IsImagePath(image))
                    continue;
                // The name falls back to "Mapa {id}" and the group to "mazmorras" when absent or
                // null.
                worlds[id] = new GameWorld(
                    id,
                    world.Value.GetProperty("name").GetString() ?? $"Mapa {id}",
                    world.Value.TryGetProperty("group", out var g) ? g.GetString() ?? "mazmorras" : "mazmorras",
                    sectors[0], sectors[1], (int)sectors[2], (int)sectors[3], sectors[4],
                    image);
            }

            var pets = new Dictionary<int, GamePet>();
            foreach (var p in root.GetProperty("pets").EnumerateArray())
            {
                // A portrait that isn't a JSON string is treated as missing, so GetString never
                // throws on it.
                var portrait = p.TryGetProperty("portrait", out var pEl) && pEl.ValueKind == JsonValueKind.String
                    ? pEl.GetString() : null;
                // Stats and monsters are optional and default to empty lists. Each stat entry is
                // read as a [name, value] pair, so a shorter array rejects the whole document. A
                // monster's level defaults to 0, and named is true only for a literal JSON true.
                var pet = new GamePet(
                    p.GetProperty("id").GetInt32(),
                    p.GetProperty("name").GetString() ?? string.Empty,
                    p.TryGetProperty("genus", out var gEl) ? gEl.GetString() ?? string.Empty : string.Empty,
                    IsImagePath(portrait) ? portrait : null,
                    p.TryGetProperty("stats", out var st)
                        ? st.EnumerateArray().Select(l => new PetLevelStats(
                            l.GetProperty("level").GetInt32(),
                            l.GetProperty("stats").EnumerateArray()
                                .Select(x => (x[0].GetString() ?? string.Empty, x[1].GetDouble())).ToList())).ToList()
                        : new List<PetLevelStats>(),
                    p.TryGetProperty("monsters", out var mo)
                        ? mo.EnumerateArray().Select(m => new PetDropper(
                            m.GetProperty("id").GetInt32(),
                            m.GetProperty("name").GetString() ?? string.Empty,
                            m.TryGetProperty("level", out var lvl) ? lvl.GetInt32() : 0,
                            m.TryGetProperty("named", out var n) && n.ValueKind == JsonValueKind.True)).ToList()
                        : new List<PetDropper>());
                // A repeated pet id keeps the last entry.
                pets[pet.Id] = pet;
            }

            var spawns = new Dictionary<int, IReadOnlyDictionary<int, IReadOnlyList<(float, float)>>>();
            foreach (var npc in root.GetProperty("npcs").EnumerateObject())
            {
                if (!int.TryParse(npc.Name, out var npcId)) continue;
                // An NPC without "at" gets no entry at all, so SpawnsOf returns empty for it.
                if (!npc.Value.TryGetProperty("at", out var at)) continue;
                var byWorld = new Dictionary<int, IReadOnlyList<(float, float)>>();
                foreach (var map in at.EnumerateObject())
                {
                    if (!int.TryParse(map.Name, out var wid)) continue;
                    // The y coordinate is negated, so [10, 20] becomes (10, -20); a repeated world
                    // key keeps the last list.
                    byWorld[wid] = map.Value.EnumerateArray()
                        .Select(xy => (xy[0].GetSingle(), -xy[1].GetSingle())).ToList();
                }
                spawns[npcId] = byWorld;
            }

            // Version is non-null here because IsVersion rejected null.
            return new GameData { Version = version, Worlds = worlds, Pets = pets, Spawns = spawns };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or IndexOutOfRangeException)
        {
            // Exceptions of other types are not caught and propagate to the caller.
            return null;
        }
    }
}
