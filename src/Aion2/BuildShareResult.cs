/*
 * Pairs an optional page address with a message; a non-null address means success.
 */
using System.Net.Http;
using System.Text.Json;

namespace AionDpsMeter.Services.Aion2;

public sealed record BuildShareResult(Uri? Page, string Message)
{
    public bool Ok => Page != null;
}
