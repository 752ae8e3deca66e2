using AionDpsMeter.Services.Services.Session;

namespace AionDpsMeter.Services.Aion2;

// One mob as the client has streamed it. Position is the last fix seen, not an interpolated one.
public sealed record LiveMob(int EntityId, int NpcId, float X, float Y, DateTime AtUtc);

// The player's own position, including the facing the other streams carry.
public sealed record PlayerFix(float X, float Y, float? Heading, DateTime AtUtc);

// The live picture of the zone: where each mob and the player are. Fed by the same streams the
// server itself sends to every client in view -- spawn, move, the player's own movement and a
// cast's end -- so it knows no more about hidden state than the client it mirrors, and is only
// ever as current as what has arrived.
//
// Consumers read it, they are not told: a map opened later starts from whatever has accumulated
// rather than from nothing, and a session that never opens it costs nothing beyond the feed.
public sealed class WorldTracker
{
    // A ceiling on tracked mobs; overflow drops the one observed longest ago rather than the
    // newest.
    public const int MaxMobs = 400;

    /// <summary>
    /// Guards mobs, player, mapId and self. The version changes through Interlocked, so Version
    /// reads it without the lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<int, LiveMob> mobs = new();
    private readonly Func<int> localEntity;
    private readonly Func<int> currentMap;
    private readonly Func<DateTime> utcNow;

    private PlayerFix? player;
    private int mapId;
    private int self;
    private int version;

    public WorldTracker(CombatSessionManager session)
        : this(() => session.LocalEntityId, () => session.CurrentMapId, () => DateTime.UtcNow)
    {
    }

    /// <summary>
    /// These delegates are called on every Sync under the lock, so they must be cheap and must not
    /// re-enter this tracker.
    /// </summary>
    internal WorldTracker(Func<int> localEntity, Func<int> currentMap, Func<DateTime> utcNow)
    {
        this.localEntity = localEntity;
        this.currentMap = currentMap;
        this.utcNow = utcNow;
    }

    // Moves on every change, so a consumer re-renders only when there is actually something new.
    public int Version => Volatile.Read(ref version);

    // The zone the picture belongs to. Consumers use it as their own lifetime boundary — a map
    // shown for one zone must not linger into the next.
    public int MapId { get { lock (gate) { Sync(); return mapId; } } }

    public PlayerFix? Player { get { lock (gate) { Sync(); return player; } } }

    public IReadOnlyList<LiveMob> Mobs()
    {
        lock (gate)
        {
            Sync();
            // A copy, so the caller can enumerate it after the lock is released.
            return mobs.Values.ToList();
        }
    }

    public void Spawned(int entity, int npc, float x, float y)
    {
        // Non-positive ids and non-finite coordinates are ignored without bumping the version.
        if (entity <= 0 || npc <= 0 || !float.IsFinite(x) || !float.IsFinite(y))
            return;
        lock (gate)
        {
            Sync();
            // Evicts only for a new entity; a repeat spawn replaces its entry in place. MinBy
            // scans every entry, up to 400.
            if (!mobs.ContainsKey(entity) && mobs.Count >= MaxMobs)
                mobs.Remove(mobs.MinBy(m => m.Value.AtUtc).Key);
            mobs[entity] = new LiveMob(entity, npc, x, y, utcNow());
            Bump();
        }
    }

    public void Moved(int entity, float x, float y)
    {
        lock (gate)
        {
            Sync();
            // A move for an entity not tracked (never spawned, evicted or removed) is dropped, not
            // added.
            if (!mobs.TryGetValue(entity, out var mob))
                return;
            mobs[entity] = mob with { X = x, Y = y, AtUtc = utcNow() };
            Bump();
        }
    }

    // True when the fix was taken: the position belongs to the player. A heading the packet did
    // not carry is taken from the travel since the last fix, or else keeps the last one.
    public bool PlayerAt(int entity, float x, float y, float? heading)
    {
        lock (gate)
        {
            Sync();
            if (entity <= 0 || entity != self)
                return false;
            // Only a move far enough from the stored fix gives a direction worth taking.
            if (heading == null
                && player is { } prev
                && MathF.Abs(x - prev.X) + MathF.Abs(y - prev.Y) >= 200f)
                heading = (float)(Math.Atan2(y - prev.Y, x - prev.X) *
                    180.0 / Math.PI);

            // With no heading given and no earlier fix, Heading stays null.
            player = new PlayerFix(x, y, heading ?? player?.Heading, utcNow());
            Bump();
            return true;
        }
    }

    public void Removed(int entity)
    {
        lock (gate)
        {
            Sync();
            if (mobs.Remove(entity))
                Bump();
        }
    }

    // Last zone's world never leaks into this one, and neither does anyone else's character —
    // a new character's own position must not be refused as "someone else's".
    private void Sync()
    {
        // Runs first in every locked member, so state matches the session before it is read or
        // changed.
        int map = currentMap(), id = localEntity();
        if (map == mapId && id == self)
            return;
        // A zone change clears the mobs. A change of local entity alone keeps them but still drops
        // the player fix.
        if (map != mapId)
            mobs.Clear();
        mapId = map;
        self = id;
        player = null;
        Bump();
    }

    private void Bump() => Interlocked.Increment(ref version);
}
