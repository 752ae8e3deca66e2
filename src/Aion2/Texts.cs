namespace AionDpsMeter.Services.Aion2;

/// <summary>User messages of the site clients, as format strings.</summary>
public sealed class Texts
{
    public static Texts Current { get; } = new();

    /// <summary>{0}: the HTTP status code.</summary>
    public string ReportFailed { get; init; } = "El envío falló (HTTP {0}); se vuelve a intentar.";

    /// <summary>{0}: the error message.</summary>
    public string ReportError { get; init; } = "No se pudo enviar: {0}";
}
