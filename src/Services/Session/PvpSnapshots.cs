/*
 * Immutable snapshot records for a PvP session: a session snapshot carries a revision, a duration,
 * per-player totals, recent exchanges between named attackers and targets, and skill lists keyed
 * by an int. Each record takes its core values through a constructor and leaves optional values
 * (HP readings, cooldowns, hit counters, the skill map) to init-only setters, so callers add them
 * with object initializers or `with` expressions. Deconstruct mirrors only the constructor
 * parameters, so positional patterns never see the init-only values. Record equality still
 * compares every backing field, and collection fields compare with their own Equals rather than
 * element by element.
 */
using System;
using System.Collections.Generic;

namespace AionDpsMeter.Services.Services.Session;

public sealed record PvpPlayerSnapshot
{
    private readonly int _Id;
    private readonly string _Name;
    private readonly bool _IsUser;
    private readonly long _Damage;
    private readonly long _Received;
    private readonly double _Dps;
    private readonly double _Critical;
    /// <summary>
    /// The HP values are nullable and stay null unless set by an initializer; nothing here requires
    /// HpCurrent to be at most HpTotal or ties the two HpMaximum flags to each other.
    /// </summary>
    private readonly long? _HpCurrent;
    private readonly long? _HpTotal;
    private readonly bool _HpMaximumKnown;
    private readonly bool _HpMaximumEstimated;
    private readonly DateTime? _HpObservedAt;

    /// <summary>
    /// Sets only the seven combat values; the HP fields keep their defaults (null, false) until an
    /// initializer or `with` supplies them.
    /// </summary>
    public PvpPlayerSnapshot(int Id, string Name, bool IsUser, long Damage, long Received, double Dps, double Critical)
    {
        _Id = Id;
        _Name = Name;
        _IsUser = IsUser;
        _Damage = Damage;
        _Received = Received;
        _Dps = Dps;
        _Critical = Critical;
    }

    public int Id { get => _Id; init => _Id = value; }
    public string Name { get => _Name; init => _Name = value; }
    public bool IsUser { get => _IsUser; init => _IsUser = value; }
    public long Damage { get => _Damage; init => _Damage = value; }
    public long Received { get => _Received; init => _Received = value; }
    public double Dps { get => _Dps; init => _Dps = value; }
    public double Critical { get => _Critical; init => _Critical = value; }
    public long? HpCurrent { get => _HpCurrent; init => _HpCurrent = value; }
    public long? HpTotal { get => _HpTotal; init => _HpTotal = value; }
    public bool HpMaximumKnown { get => _HpMaximumKnown; init => _HpMaximumKnown = value; }
    public bool HpMaximumEstimated { get => _HpMaximumEstimated; init => _HpMaximumEstimated = value; }
    public DateTime? HpObservedAt { get => _HpObservedAt; init => _HpObservedAt = value; }

    /// <summary>
    /// Printing a player yields just the name, so two snapshots with different figures print the
    /// same text.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Covers the seven constructor values only, e.g. `var (id, name, _, dmg, _, _, _) = p;` drops
    /// any HP data.
    /// </summary>
    public void Deconstruct(out int Id, out string Name, out bool IsUser, out long Damage, out long Received, out double Dps, out double Critical)
    {
        Id = _Id;
        Name = _Name;
        IsUser = _IsUser;
        Damage = _Damage;
        Received = _Received;
        Dps = _Dps;
        Critical = _Critical;
    }
}

/// <summary>
/// One damage event that names both sides by string rather than by player id.
/// </summary>
public sealed record PvpExchangeSnapshot
{
    private readonly DateTime _At;
    private readonly string _Attacker;
    private readonly string _Target;
    private readonly long _Damage;

    public PvpExchangeSnapshot(DateTime At, string Attacker, string Target, long Damage)
    {
        _At = At;
        _Attacker = Attacker;
        _Target = Target;
        _Damage = Damage;
    }

    public DateTime At { get => _At; init => _At = value; }
    public string Attacker { get => _Attacker; init => _Attacker = value; }
    public string Target { get => _Target; init => _Target = value; }
    public long Damage { get => _Damage; init => _Damage = value; }

    public void Deconstruct(out DateTime At, out string Attacker, out string Target, out long Damage)
    {
        At = _At;
        Attacker = _Attacker;
        Target = _Target;
        Damage = _Damage;
    }
}

/// <summary>
/// Per-skill totals; Min, Max and Hits are stored as given, and nothing here checks that Min is at
/// most Max or that Hits is nonzero.
/// </summary>
public sealed record PvpSkillSnapshot
{
    private readonly int _Id;
    private readonly string _Name;
    private readonly string _Icon;
    private readonly long _Damage;
    private readonly long _Hits;
    private readonly double _Critical;
    private readonly long _Min;
    private readonly long _Max;
    private readonly DateTime _LastHit;
    /// <summary>
    /// Both cooldown values stay null unless set by an initializer, and they are independent, so
    /// one can be set without the other.
    /// </summary>
    private readonly double? _CooldownSeconds;
    private readonly DateTime? _CooldownEndsAt;

    public PvpSkillSnapshot(int Id, string Name, string Icon, long Damage, long Hits, double Critical, long Min, long Max, DateTime LastHit)
    {
        _Id = Id;
        _Name = Name;
        _Icon = Icon;
        _Damage = Damage;
        _Hits = Hits;
        _Critical = Critical;
        _Min = Min;
        _Max = Max;
        _LastHit = LastHit;
    }

    public int Id { get => _Id; init => _Id = value; }
    public string Name { get => _Name; init => _Name = value; }
    public string Icon { get => _Icon; init => _Icon = value; }
    public long Damage { get => _Damage; init => _Damage = value; }
    public long Hits { get => _Hits; init => _Hits = value; }
    public double Critical { get => _Critical; init => _Critical = value; }
    public long Min { get => _Min; init => _Min = value; }
    public long Max { get => _Max; init => _Max = value; }
    public DateTime LastHit { get => _LastHit; init => _LastHit = value; }
    public double? CooldownSeconds { get => _CooldownSeconds; init => _CooldownSeconds = value; }
    public DateTime? CooldownEndsAt { get => _CooldownEndsAt; init => _CooldownEndsAt = value; }

    /// <summary>
    /// Leaves out both cooldown values, matching the constructor's nine parameters.
    /// </summary>
    public void Deconstruct(out int Id, out string Name, out string Icon, out long Damage, out long Hits, out double Critical, out long Min, out long Max, out DateTime LastHit)
    {
        Id = _Id;
        Name = _Name;
        Icon = _Icon;
        Damage = _Damage;
        Hits = _Hits;
        Critical = _Critical;
        Min = _Min;
        Max = _Max;
        LastHit = _LastHit;
    }
}

/// <summary>
/// Revision is stored as given, so any ordering between snapshots depends on whoever builds them.
/// </summary>
public sealed record PvpSessionSnapshot
{
    private readonly long _Revision;
    private readonly TimeSpan _Duration;
    private readonly IReadOnlyList<PvpPlayerSnapshot> _Players;
    private readonly IReadOnlyList<PvpExchangeSnapshot> _Recent;
    private readonly long _ObservedHits;
    private readonly int _PendingHits;
    private readonly IReadOnlyDictionary<int, IReadOnlyList<PvpSkillSnapshot>> _Skills;

    public PvpSessionSnapshot(long Revision, TimeSpan Duration, IReadOnlyList<PvpPlayerSnapshot> Players, IReadOnlyList<PvpExchangeSnapshot> Recent)
    {
        _Revision = Revision;
        _Duration = Duration;
        _Players = Players;
        _Recent = Recent;
        // Starting Skills as an empty map lets readers index or enumerate it without a null check
        // when no skills are supplied; an initializer replaces the whole map.
        _Skills = new Dictionary<int, IReadOnlyList<PvpSkillSnapshot>>();
    }

    public long Revision { get => _Revision; init => _Revision = value; }
    public TimeSpan Duration { get => _Duration; init => _Duration = value; }
    public IReadOnlyList<PvpPlayerSnapshot> Players { get => _Players; init => _Players = value; }
    public IReadOnlyList<PvpExchangeSnapshot> Recent { get => _Recent; init => _Recent = value; }
    /// <summary>
    /// Both hit counters default to zero unless an initializer supplies them.
    /// </summary>
    public long ObservedHits { get => _ObservedHits; init => _ObservedHits = value; }
    public int PendingHits { get => _PendingHits; init => _PendingHits = value; }
    public IReadOnlyDictionary<int, IReadOnlyList<PvpSkillSnapshot>> Skills { get => _Skills; init => _Skills = value; }

    /// <summary>
    /// Only the four constructor values deconstruct; ObservedHits, PendingHits and Skills must be
    /// read through their properties.
    /// </summary>
    public void Deconstruct(out long Revision, out TimeSpan Duration, out IReadOnlyList<PvpPlayerSnapshot> Players, out IReadOnlyList<PvpExchangeSnapshot> Recent)
    {
        Revision = _Revision;
        Duration = _Duration;
        Players = _Players;
        Recent = _Recent;
    }
}
