/*
 * Posts a code and the gateway's VIN as JSON to codes/validate under the server address and turns
 * the reply into a CodeValidation or an exception, with a 30-second limit for each request.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Id56Features.Desktop;

internal sealed record Feature(string Id, string Name);

internal sealed record CodeValidation(Feature Feature, DateTimeOffset ExpiresAt);

/// <summary>SELLEVIA's refusal of a code, in words for the user.</summary>
internal sealed class ValidationException(string message) : Exception(message);

/// <summary>The SELLEVIA server, which validates a user's authorization code for a VIN.</summary>
internal sealed class FeatureServer(Uri address)
{
    private readonly HttpClient _http = new() { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) };

    public Uri Address { get; } = address;

    public async Task<CodeValidation> ValidateAsync(string code, Gateway gateway, CancellationToken cancellationToken)
    {
        using var request = new StringContent(JsonConvert.SerializeObject(new { code, vin = gateway.Vin }),
            Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync("codes/validate", request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync();
        // A 4xx reply, such as 403, must carry a JSON message for the user and becomes a
        // ValidationException. Any other failure, such as 500, reaches EnsureSuccessStatusCode and
        // throws its HttpRequestException.
        if ((int)response.StatusCode is >= 400 and < 500)
            throw new ValidationException((string)JObject.Parse(body)["message"]!);
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<CodeValidation>(body)!;
    }
}
