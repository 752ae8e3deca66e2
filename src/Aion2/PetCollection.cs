namespace AionDpsMeter.Services.Aion2;

using System.Text.Json;
using AionDpsMeter.Services.Services.Settings;

/// <summary>Collection state for one familiar.</summary>
public sealed record PetState(int PetId, int Level, int Souls, int Picked)
{
    /// <summary>
    /// Levels run 0 to 3; 5, 25 and 75 souls take a familiar from level 0 to the maximum, 105 in
    /// all.
    /// </summary>
    public const int MaxLevel = 3;

    /// <summary>Souls required to reach the next level; zero at the maximum.</summary>
    public static int SoulsForNext(int level) => level switch { 0 => 5, 1 => 25, 2 => 75, _ => 0 };

    /// <summary>Total souls spent to reach the level and progress the player has entered.</summary>
    public static int Invested(int level, int souls) => level switch
    {
        <= 0 => souls,
        1 => 5 + souls,
        2 => 30 + souls,
        _ => 105,
    };

    public int Need => SoulsForNext(Level);
    public int Missing => Math.Max(0, Need - Souls);
    public bool IsMax => Level >= MaxLevel;
    /// <summary>
    /// Pickups count toward the level, so level 1 with 20 souls and 5 picked can level up against
    /// the 25 needed.
    /// </summary>
    public bool CanLevelUp => !IsMax && Souls + Picked >= Need;

    /// <summary>Souls and picked-up souls counted toward the next level.</summary>
    public int Progress => Math.Min(Need, Souls + Picked);

    /// <summary>
    /// True once entered progress plus pickups covers the full 105, e.g. level 2 with 60 souls and
    /// 45 picked gives 30 + 60 + 45 = 105.
    /// </summary>
    public bool NeedsNoMore => Invested(Level, Souls) + Picked >= Invested(MaxLevel, 0);
}

/// <summary>
/// Familiar collection plan saved per user. Picked-up souls are counted on top of the
/// entered levels and souls.
/// </summary>
public sealed class PetCollection
{
    public event Action? Changed;

    readonly object gate = new();
    readonly string? file;
    Saved saved;

    public PetCollection() : this(UserDataPaths.GetPath("pet-collection.json")) {}
    internal PetCollection(string? file) { this.file = file; saved = Load(file); }
    public static PetCollection InMemory() => new(null);

    public DateTime? UpdatedAtUtc { get { lock (gate) return saved.UpdatedAtUtc; } }

    public int ActivePetId { get { lock (gate) return saved.ActivePetId; } }

    public PetState Get(int petId) { lock (gate) return State(petId); }

    public IReadOnlyList<PetState> Snapshot()
    {
        // A familiar appears if any of the three maps holds it; missing values read as zero.
        lock (gate)
            return saved.Levels.Keys.Union(saved.Souls.Keys).Union(saved.Picked.Keys)
                .Select(State).ToList();
    }

    /// <summary>Counts one more picked-up soul for the familiar. Familiars at the maximum level
    /// are ignored. Returns whether the state changed.</summary>
    public bool AddPicked(int petId)
    {
        lock (gate)
        {
            // Only the entered level is checked, so pickups keep counting after progress already
            // reaches the maximum.
            if (saved.Levels.GetValueOrDefault(petId) >= PetState.MaxLevel) return false;
            saved.Picked[petId] = saved.Picked.GetValueOrDefault(petId) + 1;
            Save();
        }
        // Raised outside the lock so handlers can call back into this class without blocking other
        // threads.
        Changed?.Invoke();
        return true;
    }

    /// <summary>Takes the game's levels and souls as the registered values, with the active pet
    /// and the time. Picks that the new registered counts now cover stop counting as picked.</summary>
    public void Replace(int activePetId, Dictionary<int, int> levels, Dictionary<int, int> souls, DateTime atUtc)
    {
        lock (gate)
        {
            foreach (var (petId, picked) in saved.Picked.ToList())
            {
                var covered = PetState.Invested(levels.GetValueOrDefault(petId), souls.GetValueOrDefault(petId))
                    - PetState.Invested(saved.Levels.GetValueOrDefault(petId), saved.Souls.GetValueOrDefault(petId));
                if (covered <= 0) continue;
                if (picked > covered) saved.Picked[petId] = picked - covered;
                else saved.Picked.Remove(petId);
            }
            saved.Levels = new(levels);
            saved.Souls = new(souls);
            saved.ActivePetId = activePetId;
            saved.UpdatedAtUtc = atUtc;
            Save();
        }
        Changed?.Invoke();
    }

    PetState State(int petId) => new(petId,
        saved.Levels.GetValueOrDefault(petId),
        saved.Souls.GetValueOrDefault(petId),
        saved.Picked.GetValueOrDefault(petId));

    void Save()
    {
        if (file == null) return;
        // Write failures, denied access included, are swallowed; the in-memory state stays current
        // and the next change retries the write.
        try { File.WriteAllText(file, JsonSerializer.Serialize(saved)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    static Saved Load(string? file)
    {
        // A missing, unreadable or malformed file, or a JSON null, starts an empty plan instead of
        // failing construction.
        try { return file != null && File.Exists(file)
            ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(file)) ?? new()
            : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    sealed class Saved
    {
        public Dictionary<int, int> Levels { get; set; } = [];
        public Dictionary<int, int> Souls { get; set; } = [];
        public Dictionary<int, int> Picked { get; set; } = [];
        public int ActivePetId { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
    }
}
