/*
 * Gathers a character's skills, specializations, action bar, out-of-combat stats and, optionally,
 * one of the player's own fights into a JSON body. It POSTs that body to an endpoint derived from
 * the field-boss URL and returns the page link from the reply. Skills come from the session
 * manager's snapshot. When that snapshot is incomplete, SkillsFor merges it with a per-character
 * copy kept in a JSON file. That file is written by a debounced save triggered by
 * CharacterSkillsChanged, and it is read once and then cached in memory, with saveGate serialising
 * every read and write. ShareAsync checks the endpoint, the skills and the name in that order,
 * then turns HTTP failures into fixed Spanish messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Settings;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Sends a character's build (skills, specializations, action bar, stats and optionally a fight)
/// to the bot's meter API (POST {base}/meter/builds) and returns the page where it landed.
/// Skills the game has not sent in full this session come from the copy saved by the last run
/// for the same character.
/// </summary>
public sealed class BuildSharer : IDisposable
{
    /// <summary>
    /// Upper bound on per-second chart points; Fight passes it to Downsample, so a longer fight is
    /// averaged down to this many points.
    /// </summary>
    internal const int MaxChartPoints = 600;
    /// <summary>
    /// Number of rows taken from the analyzer's skill list for the fight section.
    /// </summary>
    internal const int MaxShownSkills = 12;
    /// <summary>
    /// Number of leading casts sent as the fight's opener.
    /// </summary>
    internal const int OpenerCasts = 12;

    /// <summary>
    /// Used as the User-Agent and as the payload's "client" field. The version keeps three parts,
    /// for example 1.4.2, and falls back to "dev" when there is no entry assembly or no version.
    /// </summary>
    private static readonly string ClientName =
        "dallarix-meter/" + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    /// <summary>
    /// Quiet period after the last skills change before the file is written. A change inside this
    /// period restarts the wait, so a burst of changes ends in one write.
    /// </summary>
    internal static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(5);

    private readonly CombatSessionManager sessions;
    private readonly Func<(string Url, string Token)> options;
    private readonly HttpClient http;
    private readonly Func<DateTime> utcNow;
    private readonly Func<string> characterName;
    private readonly string savedSkillsPath;
    /// <summary>
    /// Serialises access to the cached dictionary and to the file, because saves run on the thread
    /// pool while Saved can be called from the caller's thread.
    /// </summary>
    private readonly object saveGate = new();
    /// <summary>
    /// Token source of the delay currently waiting to save. It is swapped atomically so that only
    /// the newest delay can finish.
    /// </summary>
    private CancellationTokenSource pendingSave;
    /// <summary>
    /// Null until the first ReadSaved. After that it is the in-memory copy, which SaveNow updates
    /// before writing it out.
    /// </summary>
    private Dictionary<string, SavedSkills> savedSkills;

    /// <summary>How to make the game send the skills again.</summary>
    public const string RefreshHint =
        "Para leerlas de nuevo, vuelve a la selección de personaje y entra otra vez con el meter abierto; " +
        "los cambios que hagas en el juego se recogen al momento.";

    public const string NoSkillsText = "El juego aún no ha enviado tus habilidades. " + RefreshHint;

    /// <summary>
    /// Reads the URL and token through a delegate on every share, so edited settings take effect
    /// without rebuilding the sharer.
    /// </summary>
    public BuildSharer(CombatSessionManager sessions, IAppSettingsService settings, Func<string> characterName)
        : this(sessions, () => (settings.FieldBossApiUrl, settings.FieldBossApiToken), new HttpClientHandler(),
            () => DateTime.UtcNow, characterName, UserDataPaths.GetPath("build-skills.json")) { }

    /// <summary>
    /// With a null savedSkillsPath nothing is read or written and no subscription is made, so only
    /// the game's own snapshot is ever used.
    /// </summary>
    internal BuildSharer(CombatSessionManager sessions, Func<(string Url, string Token)> options,
        HttpMessageHandler handler, Func<DateTime> utcNow, Func<string> characterName = null,
        string savedSkillsPath = null)
    {
        this.sessions = sessions;
        this.options = options;
        this.utcNow = utcNow;
        // A null name makes SaveNow return early and makes Saved return null.
        this.characterName = characterName ?? (() => null);
        this.savedSkillsPath = savedSkillsPath;
        // A timeout surfaces as TaskCanceledException, which ShareAsync turns into the connection
        // message.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);
        // Only subscribe when there is a file to save into; Dispose removes this handler.
        if (savedSkillsPath != null)
            sessions.CharacterSkillsChanged += OnSkillsChanged;
    }

    /// <summary>The pending or last save, so callers can wait for it.</summary>
    internal Task LastSave { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Debounced save: each change creates a fresh source and cancels the previous one. For changes
    /// at 0 s and 3 s, the first delay is cancelled and a single save runs at about 8 s.
    /// </summary>
    private void OnSkillsChanged()
    {
        var cancellation = new CancellationTokenSource();
        // Exchange returns the source it replaced, so the older delay is cancelled while the new
        // one keeps waiting.
        Interlocked.Exchange(ref pendingSave, cancellation)?.Cancel();
        LastSave = Task.Delay(SaveDelay, cancellation.Token).ContinueWith(task =>
        {
            // A cancelled delay still runs this continuation, so the flag is checked before
            // writing.
            if (!task.IsCanceled)
                SaveNow();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Saves whatever SkillsFor would share, which may be a merge of the saved copy and this
    /// session's data. The stored copy therefore builds up across runs.
    /// </summary>
    internal void SaveNow()
    {
        var name = characterName();
        if (savedSkillsPath == null || string.IsNullOrWhiteSpace(name))
            return;
        var current = SkillsFor(name);
        // Skips when there is nothing to store, or when the game has sent no update this session.
        // This avoids rewriting the file with an unchanged saved copy.
        if (current.Skills.Count == 0 || current.Updated is null)
            return;
        lock (saveGate)
        {
            var all = ReadSaved();
            // Replaces only this character's entry; entries for other names in the dictionary are
            // kept and written back with it.
            all[Key(name)] = new SavedSkills(utcNow(), current.Skills, current.Specializations, current.Bar);
            try
            {
                // On an I/O or permission failure the file is left as it was. The cached
                // dictionary already holds the new entry, so Saved still returns it for the rest
                // of the run.
                File.WriteAllText(savedSkillsPath, JsonSerializer.Serialize(all));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // skip this save
            }
        }
    }

    /// <summary>What the last run learned about this character, if anything was saved for that name.</summary>
    public SavedSkills Saved(string name)
    {
        // With no file configured, or a blank name, there is no key to look up.
        if (savedSkillsPath == null || string.IsNullOrWhiteSpace(name))
            return null;
        lock (saveGate)
            return ReadSaved().GetValueOrDefault(Key(name));
    }

    /// <summary>
    /// Callers must hold saveGate. A missing file, an unreadable file, invalid JSON or a JSON null
    /// all become an empty dictionary. Either way the result is cached, so the file is read at most
    /// once per instance.
    /// </summary>
    private Dictionary<string, SavedSkills> ReadSaved()
    {
        if (savedSkills != null)
            return savedSkills;
        try
        {
            savedSkills = File.Exists(savedSkillsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, SavedSkills>>(File.ReadAllText(savedSkillsPath))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // unreadable is treated as absent
        }
        return savedSkills ??= [];
    }

    /// <summary>
    /// Case- and padding-insensitive key: " Aria " and "aria" share one entry.
    /// </summary>
    private static string Key(string name) => name.Trim().ToLowerInvariant();

    /// <summary>
    /// What a share sends as the character's skills: the game's copy when it is complete, else the
    /// copy saved by the last run for this name merged with what the game has sent since. Empty
    /// when neither has any. Saved and Updated are local times.
    /// </summary>
    public (IReadOnlyList<CharacterSkill> Skills, IReadOnlyList<SkillSpecialization> Specializations,
            IReadOnlyList<SkillBarSlot> Bar, DateTime? Saved, DateTime? Updated)
        SkillsFor(string name)
    {
        // Preference order: the game's complete copy, then the saved copy merged with today's
        // data, then nothing.
        var current = sessions.GetSkillsSnapshot();
        var updated = current.UpdatedAtUtc?.ToLocalTime();
        // Saved is null here, which tells SavedNote and ShareAsync that nothing came from the
        // file.
        if (current.SkillsComplete)
            return (current.Skills, current.Specializations, current.Bar, null, updated);
        var saved = Saved(name);
        // Without a saved copy an incomplete snapshot is not shared at all, even if it holds some
        // skills.
        if (saved?.Skills is not { Count: > 0 })
            return ([], [], [], null, null);
        // Skills and specializations combine the saved copy with the current one. The
        // specialization merge also receives the ids of skills the game reports at level 0 and
        // learned level 0. The bar uses the current copy alone once the game has sent it in full.
        return (SkillsSnapshot.Merge(saved.Skills, current.Skills),
            SkillsSnapshot.Merge(saved.Specializations, current.Specializations,
                current.Skills.Where(s => s.Level == 0 && s.LearnedLevel == 0).Select(s => s.SkillId)),
            current.BarComplete ? current.Bar : SkillsSnapshot.Merge(saved.Bar, current.Bar),
            saved.SavedAtUtc.ToLocalTime(), updated);
    }

    /// <summary>A short note on where the skills came from; null when there are none.</summary>
    public string SavedNote(string name)
    {
        // Example: a saved copy from 21:10 with an update at 09:05 gives the "última sesión
        // (21:10) … actualizada 09:05" text. A saved copy with no update adds the refresh hint
        // instead.
        var current = SkillsFor(name);
        if (current.Skills.Count == 0)
            return null;
        if (current.Saved is not { } saved)
            return current.Updated is { } only ? $"Build actualizada {only:HH:mm}" : null;
        return current.Updated is { } updated
            ? $"Habilidades de tu última sesión ({saved:HH:mm}) con tus cambios de hoy, actualizada {updated:HH:mm}"
            : $"Habilidades de tu última sesión, {saved:HH:mm}. {RefreshHint}";
    }

    /// <summary>The same origin the field-boss reporter derives, rebased on the meter API's path.</summary>
    public static bool TryGetEndpoint(string fieldBossUrl, out Uri endpoint)
    {
        // Left null on failure so callers never see a stale value.
        endpoint = null;
        if (!FieldBossReporter.TryGetEndpoint(fieldBossUrl, out var eventEndpoint))
            return false;
        endpoint = new Uri(eventEndpoint, "meter/builds");
        return true;
    }

    public async Task<BuildShareResult> ShareAsync(BuildCharacter character,
        PlayerFight fight, CancellationToken cancellation = default)
    {
        // Options are read on every call, so a changed URL or token applies to the next share.
        var (url, token) = options();
        if (!TryGetEndpoint(url, out var endpoint))
            return new(null, "La URL del bot no es válida (Ajustes › Compartir).");
        // Skills are checked before the name. With a blank name, Saved returns null, so an
        // incomplete snapshot yields NoSkillsText rather than the name message.
        var (skills, specializations, bar, savedAt, updatedAt) = SkillsFor(character.Name);
        if (skills.Count == 0)
            return new(null, NoSkillsText);
        if (string.IsNullOrWhiteSpace(character.Name))
            return new(null, "El meter aún no sabe quién eres: cambia de zona con el meter abierto.");
        // Tell the player which copy of the skills was sent: the last session's, today's, or both.
        var origin = savedAt is { } seen
            ? updatedAt is { } updated
                ? $" Habilidades de tu última sesión ({seen:HH:mm}) con tus cambios de hoy ({updated:HH:mm})."
                : $" Habilidades de tu última sesión, {seen:HH:mm}."
            : updatedAt is { } today ? $" Build actualizada {today:HH:mm}." : string.Empty;
        // Stats are optional; a null snapshot sends null stats and a null statsTakenAt.
        var stats = sessions.GetOutOfCombatPlayerStatSnapshot();
        // The injected clock supplies takenAt, so the payload can be checked against a fixed time.
        var json = BuildPayload(character, skills, specializations, bar, stats, fight, utcNow());

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // Without a token the request is sent with no Authorization header, and the success
            // message below changes accordingly.
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            // The numeric code drives the message switch below.
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                // A 400 may name the rule that failed; show it instead of a bare code.
                var reason = status == 400
                    ? ErrorReason(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false))
                    : string.Empty;
                // Known codes get specific advice. A 400 with a readable reason quotes that
                // reason, and any other failure shows the bare code.
                return new(null, status switch
                {
                    401 => "El bot ya no reconoce este meter: vuelve a vincularlo.",
                    404 => "El bot aún no tiene esta función (falta actualizarlo).",
                    413 => "La build es demasiado grande para enviarla.",
                    429 => "Demasiados envíos seguidos: espera un minuto.",
                    400 when reason.Length > 0 => "El bot rechazó la build: " + reason + ".",
                    _ => $"El bot rechazó la build (código {status})."
                });
            }
            // An unparsable body throws JsonException from ReadPage, which the catch below reports
            // as a connection failure.
            var page = ReadPage(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false), endpoint);
            return page is null
                ? new(null, "El bot respondió sin enlace a la build.")
                : new(page,
                    (string.IsNullOrWhiteSpace(token)
                        ? "Build enviada. Inicia sesión con Discord en la web para quedártela (el enlace vale 24 h)."
                        : "Build enviada como borrador privado. Se abre en el navegador.") + origin);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only the host is shown, so the path and token never appear in the message.
            return new(null, "No se pudo conectar con " + endpoint.Host + ".");
        }
    }

    /// <summary>
    /// The page inside the response, only when it stays on the endpoint's own origin: a
    /// misconfigured or compromised API must not turn the share button into a way to open
    /// arbitrary URLs on the player's machine.
    /// </summary>
    internal static Uri ReadPage(string json, Uri endpoint)
    {
        // Invalid JSON throws JsonException here; ShareAsync catches it.
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("url", out var raw) || raw.ValueKind != JsonValueKind.String)
            return null;
        // Scheme, host (case-insensitive) and port must all match the endpoint. An http link
        // answered by an https endpoint is dropped. Uri fills in default ports, so an implicit 443
        // matches an explicit one.
        return Uri.TryCreate(raw.GetString(), UriKind.Absolute, out var page)
            && page.Scheme == endpoint.Scheme
            && string.Equals(page.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase)
            && page.Port == endpoint.Port
                ? page : null;
    }

    /// <summary>
    /// The error and field a 400 body names, or empty when it names none, so the caller
    /// keeps its fixed message.
    /// </summary>
    internal static string ErrorReason(string body)
    {
        try
        {
            // Any non-JSON 400 body lands in the catch and yields an empty reason.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var reason = root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : string.Empty;
            var field = root.TryGetProperty("field", out var name) && name.ValueKind == JsonValueKind.String
                ? name.GetString()
                : string.Empty;
            // Example: {"error":"too long","field":"name"} gives "too long (name)". With only the
            // field, " (name)" is trimmed to "(name)". With neither, the result is empty.
            return (field.Length > 0 ? reason + " (" + field + ")" : reason).Trim();
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>The JSON body sent to the bot.</summary>
    internal static string BuildPayload(BuildCharacter character, IReadOnlyList<CharacterSkill> skills,
        IReadOnlyList<SkillSpecialization> specializations, IReadOnlyList<SkillBarSlot> bar,
        PlayerStatSnapshot stats, PlayerFight fight, DateTime nowUtc)
    {
        var data = GameDataProvider.Instance;
        // Keyed by the id the game data resolves each specialization to. If two specializations
        // resolve to the same skill, the first one's variants win.
        var specsByBase = specializations
            .GroupBy(s => data.GetSkillOrDefault(s.SkillId).Id)
            .ToDictionary(g => g.Key, g => g.First().Variants);
        // Keeps class skills only, one row per resolved id (the one with the highest level), and
        // at most 120 rows. Levels are clamped to 0..99.
        var entries = skills
            .Select(s => (Skill: data.GetSkillOrDefault(s.SkillId), s.Level, s.LearnedLevel))
            .Where(r => IsClassSkill(r.Skill.Id))
            .GroupBy(r => r.Skill.Id)
            .Select(g => g.OrderByDescending(r => r.Level).First())
            .Take(120)
            .Select(r =>
            {
                var (skill, level, learned) = r;
                return new Dictionary<string, object>
                {
                    ["id"] = skill.Id,
                    ["name"] = Clip(skill.Name, 60),
                    ["icon"] = IconName(skill.Icon),
                    ["level"] = Math.Clamp(level, 0, 99),
                    ["learned"] = Math.Clamp(learned, 0, 99),
                    // At most five specialization variants, each clamped to 0..5.
                    ["specs"] = specsByBase.TryGetValue(skill.Id, out var variants)
                        ? variants.Select(x => Math.Clamp(x, 0, 5)).Take(5).ToArray()
                        : Array.Empty<int>(),
                };
            })
            .ToList();
        // Class number from the first entry's id. For example, 12340000 / 1000000 gives 12. It is
        // zero when no class skill survives the filter.
        var classId = entries.Count > 0 ? (int)entries[0]["id"] / 1000000 : 0;
        // A fight is sent only when it is the user's own and has at least one hit.
        var hasFight = fight is { IsUser: true, Hits.Count: > 0 };
        // The casts feed both the opener and the loop, so they are filtered by class once, here.
        var casts = hasFight ? OwnCasts(fight, classId) : new List<CastEntry>();
        // Slots outside 0..23 and repeated slots are dropped.
        var bars = bar
            .Where(s => s.Slot >= 0 && s.Slot < 24)
            .DistinctBy(s => s.Slot)
            // Only class skills and items.
            .Where(s => s.SkillId > 0 ? IsClassSkill(data.GetSkillOrDefault(s.SkillId).Id) : s.ItemId > 0)
            .Select(s => s.SkillId <= 0
                ? (Dictionary<string, object>)new() { ["slot"] = s.Slot, ["item"] = s.ItemId }
                : new()
                {
                    ["slot"] = s.Slot,
                    ["skill"] = data.GetSkillOrDefault(s.SkillId).Id,
                    // At most three chained class skills.
                    ["chain"] = s.Chain.Select(c => data.GetSkillOrDefault(c).Id)
                        .Where(IsClassSkill).Take(3).ToArray(),
                })
            .ToList();
        // Every numeric field is clamped and every string clipped before serialising, so one
        // oversized value cannot exceed the body's ranges.
        var payload = new Dictionary<string, object>
        {
            ["format"] = 1,
            ["client"] = Clip(ClientName, 40),
            ["takenAt"] = new DateTimeOffset(nowUtc).ToUnixTimeSeconds(),
            ["character"] = new Dictionary<string, object>
            {
                ["name"] = Clip(character.Name.Trim(), 32),
                ["serverId"] = Math.Clamp(character.ServerId, 0, 65535),
                ["classId"] = classId,
                ["level"] = Math.Clamp(character.Level, 0, 99),
                ["itemLevel"] = Math.Clamp(character.ItemLevel, 0, 99999),
                ["combatPower"] = Math.Clamp(character.CombatPower, 0, 99999999),
            },
            ["skills"] = entries,
            ["bar"] = bars,
            ["stats"] = stats is null ? null : StatLines(stats),
            ["statsTakenAt"] = stats is null ? null : new DateTimeOffset(stats.CapturedAt.ToUniversalTime()).ToUnixTimeSeconds(),
            ["fight"] = hasFight ? Fight(fight, casts) : null
        };
        // Computed from the class-filtered casts, which are empty when no fight is sent. The key
        // is left out when the result is null or empty.
        var loop = FightAnalyzer.Loop(casts);
        if (loop is { Count: > 0 })
            payload["loop"] = loop;
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Each line carries both the raw value (0 when the stat is missing from the snapshot) and the
    /// catalogue's display text.
    /// </summary>
    private static List<Dictionary<string, object>> StatLines(PlayerStatSnapshot snapshot) =>
        // The "Otros" group is not sent.
        StatCatalog.Arrange(snapshot.Stats.All).Where(g => g.Name != "Otros").SelectMany(g => g.Lines.Select(l => new Dictionary<string, object>
        {
            ["id"] = (int)l.Id,
            ["group"] = g.Name,
            ["name"] = l.Name,
            ["value"] = snapshot.Stats.All.TryGetValue(l.Id, out var raw) ? raw : 0,
            ["text"] = l.Value,
        })).ToList();

    /// <summary>The player's own class casts in the fight, in order.</summary>
    private static List<CastEntry> OwnCasts(PlayerFight fight, int classId) =>
        FightAnalyzer.Opener(fight, int.MaxValue)
            .Where(c =>
            {
                // Resolves the cast's id first, so variant ids are judged by the skill they map
                // to.
                var id = GameDataProvider.Instance.GetSkillOrDefault(c.SkillId).Id;
                // Keeps casts of the character's own class prefix. With classId 0 nothing passes,
                // because class skill ids start at 11000000.
                return IsClassSkill(id) && id / 1000000 == classId;
            })
            .ToList();

    /// <summary>
    /// Reuses the analyzer's summary, per-second series and best window; burst is null when
    /// BestWindow finds none.
    /// </summary>
    private static Dictionary<string, object> Fight(PlayerFight fight, IReadOnlyList<CastEntry> casts)
    {
        var analysis = FightAnalyzer.Analyze(fight);
        var summary = analysis.Summary;
        var perSecond = FightAnalyzer.PerSecond(fight.Hits, fight.Start, fight.End);
        var window = FightAnalyzer.BestWindow(perSecond, 5);
        var data = GameDataProvider.Instance;
        return new Dictionary<string, object>
        {
            ["target"] = Clip(fight.TargetName, 60),
            ["at"] = new DateTimeOffset(fight.Start.ToUniversalTime()).ToUnixTimeSeconds(),
            ["seconds"] = Math.Round(fight.Seconds, 1),
            ["damage"] = summary.Damage,
            ["dps"] = Math.Round(summary.EffectiveDps),
            ["activeDps"] = Math.Round(summary.ActiveDps),
            ["activePercent"] = Math.Round(summary.ActivePercent, 1),
            ["critPercent"] = Math.Round(summary.CritRate, 1),
            ["backPercent"] = Math.Round(summary.BackRate, 1),
            ["burst"] = window is null ? null : new Dictionary<string, object>
            {
                ["from"] = window.StartSecond,
                ["to"] = window.EndSecond,
                ["dps"] = Math.Round(window.Dps)
            },
            ["perSecond"] = Downsample(perSecond, MaxChartPoints),
            // Only the top skills are sent.
            ["skills"] = analysis.Skills.Take(MaxShownSkills).Select(r => new Dictionary<string, object>
            {
                ["id"] = data.GetSkillOrDefault(r.SkillId).Id,
                ["name"] = Clip(r.Name, 60),
                ["icon"] = IconName(r.Icon),
                ["damage"] = r.Damage,
                ["share"] = Math.Round(r.Share, 1),
                ["uses"] = r.Uses,
                ["critPercent"] = Math.Round(r.CritRate, 1),
            }).ToList(),
            ["opener"] = casts
                .Take(OpenerCasts)
                .Select(c => new Dictionary<string, object>
                {
                    ["t"] = Math.Round(c.Offset, 1),
                    ["id"] = data.GetSkillOrDefault(c.SkillId).Id,
                    ["name"] = Clip(c.Name, 60),
                    ["icon"] = IconName(c.Icon),
                })
                .ToList()
        };
    }

    /// <summary>Averages fixed windows down to the given number of points; a shorter series is returned as-is.</summary>
    internal static long[] Downsample(long[] perSecond, int points)
    {
        // A series at or under the limit is returned as the same array.
        if (perSecond.Length <= points)
            return perSecond;
        var result = new long[points];
        for (var i = 0; i < points; i++)
        {
            // The cast to long keeps i × length from overflowing int. For 1500 seconds into 600
            // points, window 0 covers indexes 0..1 and window 1 covers 2..4.
            var from = i * (long)perSecond.Length / points;
            var to = (i + 1) * (long)perSecond.Length / points;
            long sum = 0;
            for (var j = from; j < to; j++)
                sum += perSecond[j];
            // Integer mean of the window, so fractional damage per second is truncated.
            result[i] = sum / Math.Max(1, to - from);
        }
        return result;
    }

    // Class skill ids: 11000000 up to 19000000, whole multiples of 10000, with a non-zero skill number.
    internal static bool IsClassSkill(int id) =>
        id is >= 11000000 and < 19000000 && id % 10000 == 0 && id / 10000 % 100 > 0;

    /// <summary>
    /// The icon's file name without query or extension, only when it is a plain ASCII name
    /// of at most 60 characters; anything else is null.
    /// </summary>
    internal static string IconName(string icon)
    {
        // Blank or null input has no file name to keep.
        if (string.IsNullOrWhiteSpace(icon))
            return null;
        // Drops any query first. "icons/Skill_01.png?v=3" becomes "Skill_01", while "a-b.png" is
        // rejected below because of the hyphen.
        var key = Path.GetFileNameWithoutExtension(icon.Split('?')[0]);
        return key is { Length: > 0 and <= 60 } && key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? key : null;
    }

    /// <summary>
    /// Null becomes empty, and longer text is cut to the first max characters: "abcdef" with 3
    /// becomes "abc".
    /// </summary>
    private static string Clip(string text, int max) => (text ?? string.Empty).Length <= max ? text ?? string.Empty : text[..max];

    public void Dispose()
    {
        // Removing the handler stops any further debounced saves from being scheduled.
        sessions.CharacterSkillsChanged -= OnSkillsChanged;
        // A delay still waiting is cancelled, so its continuation skips the save.
        pendingSave?.Cancel();
        // The client owns the handler passed to the constructor, so that handler is disposed with
        // it.
        http.Dispose();
    }

    /// <summary>The skills last saved for a character, with the time they were saved.</summary>
    public sealed record SavedSkills(DateTime SavedAtUtc, IReadOnlyList<CharacterSkill> Skills,
        IReadOnlyList<SkillSpecialization> Specializations, IReadOnlyList<SkillBarSlot> Bar);
}
