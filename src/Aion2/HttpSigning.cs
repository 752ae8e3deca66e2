using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace AionDpsMeter.Services.Aion2;

/// <summary>Signs the reports the site must be able to trust.</summary>
public static class HttpSigning
{
    /// <summary>
    /// Puts <paramref name="body"/> on the request as JSON, with the client name, the device key, the
    /// Unix time in seconds and a signature: HMAC-SHA256 keyed with the token over the time, a line
    /// break and the body, in lower-case hex. The token goes as the bearer, so the site knows which
    /// account's key to check the signature with.
    /// </summary>
    public static HttpRequestMessage Sign(HttpRequestMessage request, string clientName, string token, string deviceKey, byte[] body)
    {
        token = (token ?? string.Empty).Trim();
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(time + "\n").Concat(body).ToArray());

        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        if (token.Length > 0)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Meter-Client", clientName);
        request.Headers.Add("X-Device-Key", deviceKey);
        request.Headers.Add("X-Timestamp", time);
        request.Headers.Add("X-Signature", Convert.ToHexStringLower(signature));
        return request;
    }
}
