/*
 * Tests for the update manifest, the release-note list and the game data file. Each parser is
 * given a JSON string, either built from a template or written out in full. It must return a
 * cleaned object, or null (an empty list for notes) when any field is out of bounds. The file
 * check runs against a real temporary file.
 */
using System.Security.Cryptography;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Services.Update;

namespace AionDpsMeter.Services.Tests;

public class UpdateDataTests
{
    /// <summary>
    /// The address the manifest comes from; the download URL is checked against its host.
    /// </summary>
    private static readonly Uri Source = new("https://cdn.example.test/meter/latest.json");
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// Double-dollar raw interpolation lets the JSON braces stand as literal text; an empty sha
    /// argument means the default 64-character hash.
    /// </summary>
    private static string Manifest(string version = "1.2.3", string url = "https://CDN.example.test/m.zip",
        string sha = "", string size = "10") =>
        $$"""{"version":"{{version}}","date":"2026-01-02","notes":[" uno ","",null],"url":"{{url}}","sha256":"{{(sha == "" ? Sha : sha)}}","size":{{size}}}""";

    [Fact]
    public void Manifest_parses_a_valid_document_and_cleans_its_notes()
    {
        var m = UpdateManifest.Parse(Manifest(sha: new string('A', 64)), Source)!;
        Assert.Equal(new Version(1, 2, 3), m.Version);
        // Notes are trimmed, and empty or null items are dropped.
        Assert.Equal(["uno"], m.Notes);
        // An upper-case hash is stored in lower case.
        Assert.Equal(new string('a', 64), m.Sha256);
        Assert.True(m.IsNewerThan(new Version(1, 2)));
        Assert.False(m.IsNewerThan(new Version(1, 2, 3, 0)));
    }

    /// <summary>
    /// One bad field per row: a two-part version, plain http, a host other than the source's, a
    /// zero size and a size one byte over 2^30. The default URL's host differs from the source only
    /// in letter case and still passes.
    /// </summary>
    [Theory]
    [InlineData("1.2", "https://cdn.example.test/m.zip", "10")]
    [InlineData("1.2.3", "http://cdn.example.test/m.zip", "10")]
    [InlineData("1.2.3", "https://other.example.test/m.zip", "10")]
    [InlineData("1.2.3", "https://cdn.example.test/m.zip", "0")]
    [InlineData("1.2.3", "https://cdn.example.test/m.zip", "1073741825")]
    public void Manifest_refuses_bad_versions_hosts_schemes_and_sizes(string version, string url, string size) =>
        Assert.Null(UpdateManifest.Parse(Manifest(version, url, size: size), Source));

    [Fact]
    public void Manifest_refuses_broken_json_and_a_bad_hash()
    {
        // The JSON literal null, a truncated object and a hash that is not 64 hex digits all give
        // null.
        Assert.Null(UpdateManifest.Parse("null", Source));
        Assert.Null(UpdateManifest.Parse("{", Source));
        Assert.Null(UpdateManifest.Parse(Manifest(sha: "xyz"), Source));
    }

    [Fact]
    public void FileMatches_checks_size_then_hash()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [1, 2, 3]);
        // The expected hash is upper-case hex, and it still matches.
        var hash = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));
        Assert.True(UpdateManifest.FileMatches(path, hash, 3));
        Assert.False(UpdateManifest.FileMatches(path, hash, 4));
        Assert.False(UpdateManifest.FileMatches(path, Sha, 3));
        // A missing file gives false rather than an exception.
        Assert.False(UpdateManifest.FileMatches(path + ".missing", hash, 3));
        File.Delete(path);
    }

    [Fact]
    public void ReleaseNotes_keep_valid_versions_newest_first()
    {
        // The entry with version x is dropped, and the rest come back newest first with trimmed
        // notes.
        var notes = ReleaseNote.ParseList("""[{"version":"1.0.0","notes":["a"]},{"version":"x"},{"version":"2.0.1","date":"d","notes":[" b "]}]""");
        Assert.Equal([new Version(2, 0, 1), new Version(1, 0, 0)], notes.Select(n => n.Version));
        Assert.Equal(["b"], notes[0].Notes);
        // Input that is not JSON yields an empty list, not null.
        Assert.Empty(ReleaseNote.ParseList("not json"));
    }

    /// <summary>
    /// Only world 10 is valid: 11 has a different sectors array and no group, and 12 has an image
    /// path climbing out with "..". Pet id 1 appears twice, and NPC 501 has no positions.
    /// </summary>
    private const string GameJson = """
        {"version":"20260101",
         "worlds":{"10":{"name":"Valle","group":"campo","sectors":[0,0,2,2,100],"image":"mapas/10.webp"},
                   "11":{"name":"Roto","sectors":[0,0,0,2,100],"image":"mapas/11.webp"},
                   "12":{"name":"Feo","sectors":[0,0,2,2,100],"image":"../x.png"}},
         "pets":[{"id":1,"name":"Gato","genus":"felino","portrait":"mascotas/1.webp",
                  "stats":[{"level":1,"stats":[["str",2.5]]}],
                  "monsters":[{"id":500,"name":"Lobo","level":3,"named":true}]},
                 {"id":1,"name":"Gata"}],
         "npcs":{"500":{"at":{"10":[[1.5,2.0]]}},"501":{}}}
        """;

    [Fact]
    public void GameData_parses_worlds_pets_and_spawns_and_skips_bad_entries()
    {
        var data = GameData.Parse(GameJson)!;
        Assert.Equal([10], data.Worlds.Keys);
        Assert.Equal("campo", data.World(10)!.Group);
        Assert.Equal("Gata", data.Pets[1].Name); // a repeated id: the last one wins
        Assert.Equal([(1.5f, -2.0f)], data.SpawnsOf(500, 10)); // Y is negated
        // A world where the NPC has no spawns gives an empty list rather than null.
        Assert.Empty(data.SpawnsOf(500, 99));
        // NPC 501 has no positions, so only 500 is listed for world 10.
        Assert.Equal([500], data.NpcsIn(10));
        // A seven-digit version, or a document with nothing but a version, is refused as a whole.
        Assert.Null(GameData.Parse(GameJson.Replace("20260101", "2026010")));
        Assert.Null(GameData.Parse("{\"version\":\"20260101\"}"));
    }

    [Fact]
    public void GameData_checks_versions_image_paths_and_names_stats()
    {
        Assert.True(GameData.IsImagePath("mascotas/12.webp"));
        // A .png path is refused while a .webp one passes.
        Assert.False(GameData.IsImagePath("mapas/1.png"));
        Assert.False(GameData.IsVersion("2026010a"));
        // Known stat keys map to a display name; unknown keys come back unchanged.
        Assert.Equal("Fuerza", GameData.StatName("str"));
        Assert.Equal("raro", GameData.StatName("raro"));
    }
}
