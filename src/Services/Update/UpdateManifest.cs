using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AionDpsMeter.Services.Services.Update;

/// <summary>
/// The `manifest.json` published with every update. `url` must be an https asset on the same host
/// as the manifest, and `size` plus `sha256` let the host stop a truncated or tampered file before
/// replacing a byte.
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>Refuse anything that cannot plausibly be an installer (1 GB).</summary>
    public const long MaxSize = 1L << 30;

    private static readonly Regex Sha256Hex = new(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    private static readonly Regex ThreeNumbers = new(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$", RegexOptions.Compiled);

    public UpdateManifest(Version Version, string Date, IReadOnlyList<string> Notes, Uri Url, string Sha256, long Size)
    {
        this.Version = Version;
        this.Date = Date;
        this.Notes = Notes;
        this.Url = Url;
        this.Sha256 = Sha256;
        this.Size = Size;
    }

    public Version Version { get; init; }
    public string Date { get; init; }
    public IReadOnlyList<string> Notes { get; init; }
    public Uri Url { get; init; }
    public string Sha256 { get; init; }
    public long Size { get; init; }

    /// <summary>The manifest, or nothing when any field is missing, malformed, or points off-host.</summary>
    public static UpdateManifest? Parse(string json, Uri source)
    {
        RawManifest? raw;
        try
        {
            raw = JsonSerializer.Deserialize<RawManifest>(json);
        }
        catch (JsonException)
        {
            return null;
        }
        // Deserialize returns null for the JSON literal null, so that case is rejected here.
        if (raw is null || !TryParseVersion(raw.Version, out var version))
            return null;
        // Only the host is compared, case-insensitively. The download must be https even when the
        // manifest itself came over another scheme.
        if (!Uri.TryCreate(raw.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || !string.Equals(url.Host, source.Host, StringComparison.OrdinalIgnoreCase))
            return null;
        if (raw.Sha256 is null || !Sha256Hex.IsMatch(raw.Sha256))
            return null;
        // Reads as (not > 0) or (> MaxSize), so a missing size, zero, negative values and anything
        // over 1 GB are all refused.
        if (raw.Size is not > 0 or > MaxSize)
            return null;

        return new UpdateManifest(
            version,
            raw.Date ?? string.Empty,
            ReleaseNote.Clean(raw.Notes),
            url,
            raw.Sha256.ToLowerInvariant(),
            raw.Size.Value);
    }

    /// <summary>
    /// Without normalizing, a running 3.0 (Build -1) would rank below a manifest 3.0.0 and offer a
    /// pointless update.
    /// </summary>
    public bool IsNewerThan(Version current) => Version > Normalize(current);

    public static bool TryParseVersion(string? text, out Version version)
    {
        // The out value is 0.0.0 whenever parsing fails.
        version = new Version(0, 0, 0);
        if (text is null || !ThreeNumbers.IsMatch(text) || !Version.TryParse(text, out var parsed))
            return false;
        version = parsed;
        return true;
    }

    /// <summary>`3.0.1.0` and `3.0.1` are the same release as far as the updater is concerned.</summary>
    public static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));

    /// <summary>True when the file is already the expected release, so the download is skipped.</summary>
    public static bool FileMatches(string path, string sha256, long size)
    {
        var info = new FileInfo(path);
        // The length check runs first, so a file of the wrong size is never hashed.
        if (!info.Exists || info.Length != size)
            return false;
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record RawManifest(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("date")] string? Date,
        [property: JsonPropertyName("notes")] List<string>? Notes,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("sha256")] string? Sha256,
        [property: JsonPropertyName("size")] long? Size);
}
