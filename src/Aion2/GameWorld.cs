namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// A world of the minimap and its geometry: an image of <c>Nx x Ny</c> sectors, each
/// <see cref="UnitsPerSector"/> game units wide, whose grid starts at unit <c>(X0, Y0)</c>.
/// </summary>
public sealed record GameWorld(
    int Id,
    string Name,
    string Group,
    double X0,
    double Y0,
    int Nx,
    int Ny,
    double Size,
    string Image)
{
    public const double UnitsPerSector = 1000;

    /// Sections of the world dropdown, in display order.
    public static readonly string[] Sections = ["Elyos", "Asmodianos", "Abismo", "Mazmorras"];

    /// <summary>Section title for the dropdown, from the catalog's <c>group</c> tag.</summary>
    public string Section => Group switch
    {
        "elyos" => "Elyos",
        "asmodianos" => "Asmodianos",
        "abismo" => "Abismo",
        _ => "Mazmorras",
    };

    public double Width => Nx * UnitsPerSector;
    public double Height => Ny * UnitsPerSector;

    /// The world's own view: the whole image.
    public MapProjection Projection
    {
        get
        {
            // k is image pixels per game unit; with Size 512 it is 1000 / 512 ≈ 1.95. The Y offset
            // uses Height so that game Y, which grows upward, becomes image rows that grow
            // downward.
            var k = UnitsPerSector / Size;
            return new MapProjection(k, 0, -X0 * k, Height + Y0 * k, false);
        }
    }

    /// <summary>
    /// The square view that frames the given points, or the whole world when there are none.
    /// </summary>
    public (double X, double Y, double W, double H) Frame(IReadOnlyCollection<(double X, double Y)> points)
    {
        // An empty set shows the whole world and, unlike every other case, is not a square.
        if (points.Count == 0)
            return (0, 0, Width, Height);

        var x0 = points.Min(p => p.X);
        var x1 = points.Max(p => p.X);
        var y0 = points.Min(p => p.Y);
        var y1 = points.Max(p => p.Y);

        // Square it, no smaller than an eighth of the world with a margin, no larger than the
        // world, and keep it over the image.
        var side = Math.Min(
            Math.Max(Math.Max(x1 - x0, y1 - y0), Math.Max(Width, Height) / 8) * 1.15,
            Math.Max(Width, Height));
        // Centres the square on the points, then keeps it inside the world. When the side is
        // larger than the world along this axis the range turns into [Width - side, 0], which
        // centres the image inside the view instead.
        var wx = Math.Clamp((x0 + x1 - side) / 2, Math.Min(0, Width - side), Math.Max(0, Width - side));
        var wy = Math.Clamp((y0 + y1 - side) / 2, Math.Min(0, Height - side), Math.Max(0, Height - side));
        return (wx, wy, side, side);
    }
}
