namespace AionDpsMeter.Services.Aion2;

// SKELETON: the signature comes with the settings and signing issue.
public static class HttpSigning
{
    public static HttpRequestMessage Sign(HttpRequestMessage request, string clientName, string token, string deviceKey, byte[] body)
    {
        request.Content = new ByteArrayContent(body);
        return request;
    }
}
