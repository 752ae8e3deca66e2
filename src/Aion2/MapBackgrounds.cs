/*
 * Stores one user-supplied background image per positive map id, with its size, two optional
 * calibration anchors and a mirror flag. The data lives either in two dictionaries or as an
 * `<id>.jpg` plus `<id>.json` pair in a folder. SetImage writes a fresh record with no anchors,
 * while Calibrate and SetMirror rewrite that record through Update, which does nothing when Get
 * finds no record. Every read and write runs under one lock, and Changed fires after the lock is
 * released.
 */
using System.IO;
using AionDpsMeter.Services.Services.Settings;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// One known-points correspondence between a world position and a picture position.
/// Two anchors fix the similarity transform of <see cref="MapProjection" />.
/// </summary>
public sealed record MapAnchor(double WorldX, double WorldY, double PictureX, double PictureY);

/// <summary>A map's image plus the calibration that projects positions onto it.</summary>
public sealed record MapBackground(
    int MapId,
    string ImagePath,
    int Width,
    int Height,
    MapAnchor? First,
    MapAnchor? Second,
    bool Mirror)
{
    /// <summary>
    /// Rebuilt on each access and left out of the sidecar JSON. It is null when either anchor is
    /// missing or when FromPairs rejects anchors that lie too close together.
    /// </summary>
    [JsonIgnore]
    public MapProjection? Projection =>
        First is { } a && Second is { } b
            ? MapProjection.FromPairs(
                (a.WorldX, a.WorldY),
                (a.PictureX, a.PictureY),
                (b.WorldX, b.WorldY),
                (b.PictureX, b.PictureY),
                Mirror)
            : null;
}

/// <summary>
/// Per-map images the user supplies, with calibration in a sidecar.
/// Setting a new image replaces the old one.
/// </summary>
public sealed class MapBackgrounds
{
    /// <summary>
    /// Used only when folder is null; otherwise the records live in the sidecar files.
    /// </summary>
    private readonly Dictionary<int, MapBackground> memory = new();

    private readonly Dictionary<int, byte[]> memoryImages = new();

    private readonly object gate = new();

    /// <summary>
    /// Null selects the in-memory mode, and every method branches on it.
    /// </summary>
    private readonly string? folder;

    public MapBackgrounds()
        : this(Path.Combine(UserDataPaths.RootDirectory, "maps"))
    {
    }

    internal MapBackgrounds(string? folder)
    {
        this.folder = folder;
    }

    /// <summary>An in-memory store for tests, so nothing touches the disk.</summary>
    public static MapBackgrounds InMemory() => new(null);

    public event Action? Changed;

    public MapBackground? Get(int mapId)
    {
        // Non-positive ids are never stored, because SetImage throws for them.
        if (mapId <= 0)
        {
            return null;
        }

        lock (gate)
        {
            if (folder is null)
            {
                return memory.TryGetValue(mapId, out var m) ? m : null;
            }

            var meta = Path.Combine(folder, $"{mapId}.json");
            try
            {
                if (!File.Exists(meta))
                {
                    return null;
                }

                var loaded = JsonSerializer.Deserialize<MapBackground>(File.ReadAllText(meta));
                // The stored MapId and ImagePath are replaced with values built from the file name
                // and folder, so a moved or renamed sidecar still points at its own image; a
                // record with no positive size counts as missing.
                return loaded is { Width: > 0, Height: > 0 }
                    ? loaded with { MapId = mapId, ImagePath = Path.Combine(folder, $"{mapId}.jpg") }
                    : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public byte[]? ReadImage(int mapId)
    {
        lock (gate)
        {
            if (folder is null)
            {
                return memoryImages.TryGetValue(mapId, out var b) ? b : null;
            }

            try
            {
                // Calling Get inside the lock works because a C# lock can be re-entered by the
                // thread that holds it.
                var map = Get(mapId);
                return map is not null && File.Exists(map.ImagePath) ? File.ReadAllBytes(map.ImagePath) : null;
            }
            catch (IOException) { return null; }
        }
    }

    public void SetImage(int mapId, byte[] jpeg, int width, int height)
    {
        if (mapId <= 0 || width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(mapId));
        }

        // A new record with null anchors and no mirror, so replacing an image drops the old
        // calibration.
        var map = new MapBackground(
            mapId,
            folder is null ? string.Empty : Path.Combine(folder, $"{mapId}.jpg"),
            width,
            height,
            null,
            null,
            false);
        lock (gate)
        {
            if (folder is null)
            {
                memoryImages[mapId] = jpeg;
            }
            else
            {
                // The folder is created before the image is written, and Write then saves the
                // sidecar into the same folder.
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(map.ImagePath, jpeg);
            }

            Write(map);
        }

        Changed?.Invoke();
    }

    public void Calibrate(int mapId, MapAnchor first, MapAnchor second) =>
        Update(mapId, map => map with { First = first, Second = second });

    public void SetMirror(int mapId, bool mirror) =>
        Update(mapId, map => map with { Mirror = mirror });

    public void Remove(int mapId)
    {
        lock (gate)
        {
            memory.Remove(mapId);
            memoryImages.Remove(mapId);
            if (folder is not null)
            {
                foreach (var extension in new[] { "json", "jpg" })
                {
                    // Deleting a file that does not exist is not an error, so removing a map with
                    // only one of the two files still succeeds.
                    try { File.Delete(Path.Combine(folder, $"{mapId}.{extension}")); } catch (IOException) { }
                }
            }
        }

        Changed?.Invoke();
    }

    private void Update(int mapId, Func<MapBackground, MapBackground> change)
    {
        lock (gate)
        {
            var map = Get(mapId);
            if (map is null)
            {
                // Returning here also skips Changed, so nothing is raised for an unknown map.
                return;
            }

            Write(change(map));
        }

        Changed?.Invoke();
    }

    private void Write(MapBackground map)
    {
        if (folder is null)
        {
            memory[map.MapId] = map;
            return;
        }

        // Write failures are swallowed, so a later Get may still return the previous sidecar.
        try { File.WriteAllText(Path.Combine(folder, $"{map.MapId}.json"), JsonSerializer.Serialize(map)); } catch (IOException) { }
    }
}
