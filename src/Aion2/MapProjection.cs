namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Sends world positions onto a reference image by a similarity transform of the complex
/// plane: `toScreenX(x, y) = ar*x - ai*y + tx`, `toScreenY(x, y) = ar*y + ai*x + ty`.
///
/// <para>
/// <paramref name="Mirror" /> negates world Y before the transform, for images whose
/// vertical axis runs opposite to the world's.
/// </para>
/// </summary>
public readonly record struct MapProjection(double Ar, double Ai, double Tx, double Ty, bool Mirror)
{
    /// <summary>The identity transform, not mirrored.</summary>
    public static readonly MapProjection Identity = new(1, 0, 0, 0, false);

    private const double MinWorldDistance = 200;

    private const double MinPictureDistance = 4;

    /// <summary>The closed form from two known-point correspondences.</summary>
    public static MapProjection? FromPairs(
        (double X, double Y) w1,
        (double X, double Y) p1,
        (double X, double Y) w2,
        (double X, double Y) p2,
        bool mirror)
    {
        // Mirror negates world Y in both the differences and the reference point, matching the
        // negation in ToPicture.
        var sign = mirror ? -1.0 : 1.0;
        var dwX = w2.X - w1.X;
        var dwY = sign * (w2.Y - w1.Y);
        var dpX = p2.X - p1.X;
        var dpY = p2.Y - p1.Y;

        var worldDistanceSquared = dwX * dwX + dwY * dwY;
        // Anchors closer than 200 world units or 4 pixels are rejected. This also keeps
        // worldDistanceSquared well above zero for the divisions below.
        if (worldDistanceSquared < MinWorldDistance * MinWorldDistance ||
            dpX * dpX + dpY * dpY < MinPictureDistance * MinPictureDistance)
        {
            return null;
        }

        // Complex division dp / dw. For example, w1 (0,0) to p1 (10,10) and w2 (400,0) to p2
        // (210,10) give ar 0.5, ai 0, tx 10, ty 10.
        var ar = (dpX * dwX + dpY * dwY) / worldDistanceSquared;
        var ai = (dpY * dwX - dpX * dwY) / worldDistanceSquared;
        var rwX = w1.X;
        var rwY = sign * w1.Y;
        return new MapProjection(
            ar,
            ai,
            p1.X - (ar * rwX - ai * rwY),
            p1.Y - (ar * rwY + ai * rwX),
            mirror);
    }

    /// <summary>
    /// Fits the given world bounds into a picture of the given size with a margin on each
    /// side, for a map without calibration. Rotation is zero and the result is not mirrored.
    /// </summary>
    public static MapProjection Fit(double minX, double minY, double maxX, double maxY, double width, double height, double margin = 0.1)
    {
        // A floor of 1 avoids dividing by zero for flat or single-point bounds.
        var rw = Math.Max(maxX - minX, 1);
        var rh = Math.Max(maxY - minY, 1);
        // The smaller axis scale is used so the whole bounds fit. For example, a 1000x500 picture,
        // margin 0.1 and bounds 2000x1000 give 800/2000 = 400/1000 = 0.4.
        var scale = Math.Min(width * (1 - 2 * margin) / rw, height * (1 - 2 * margin) / rh);
        // The translation maps the centre of the bounds onto the centre of the picture.
        return new MapProjection(
            scale,
            0,
            width / 2 - scale * (minX + maxX) / 2,
            height / 2 - scale * (minY + maxY) / 2,
            false);
    }

    /// <summary>The scale the transform carries.</summary>
    public double Scale => Math.Sqrt(Ar * Ar + Ai * Ai);

    /// <summary>Reported with the map so a fit's rotation is checkable against zero.</summary>
    public double RotationDegrees => Math.Atan2(Ai, Ar) * 180 / Math.PI;

    public (double X, double Y) ToPicture(double x, double y)
    {
        if (Mirror)
        {
            y = -y;
        }

        return (Ar * x - Ai * y + Tx, Ar * y + Ai * x + Ty);
    }

    /// <summary>The inverse of <see cref="ToPicture" />.</summary>
    public (double X, double Y) ToWorld(double px, double py)
    {
        var dx = px - Tx;
        var dy = py - Ty;
        var determinant = Ar * Ar + Ai * Ai;
        var x = (dx * Ar + dy * Ai) / determinant;
        var y = (dy * Ar - dx * Ai) / determinant;
        // The mirror is undone after the inverse rotation, in reverse order to ToPicture.
        return (x, Mirror ? -y : y);
    }
}
