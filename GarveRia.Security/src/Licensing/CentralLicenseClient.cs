using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GarveRia.Security.Licensing;

/// <summary>
/// Client of the central licence server named in the settings. Each request is a JSON POST to
/// "activate" or "validate" under BaseUrl, answered with <c>{ "allowed": bool, "message": string }</c>.
/// It never throws: a server that cannot be reached or answers badly denies, so the caller shows the
/// message instead of failing.
/// </summary>
public sealed class CentralLicenseClient(CentralLicenseOptions options)
{
    // One HttpClient for the whole process: LicenseService makes a new client per call.
    private static readonly HttpClient Http = new();

    public Task<CentralLicenseDecision> ActivateAsync(CentralLicenseActivationRequest request) =>
        SendAsync("activate", request);

    public Task<CentralLicenseDecision> ValidateAsync(CentralLicenseStatusRequest request) =>
        SendAsync("validate", request);

    private async Task<CentralLicenseDecision> SendAsync<TRequest>(string action, TRequest request)
    {
        try
        {
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 10));
            using var message = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(new Uri(options.BaseUrl.TrimEnd('/') + "/"), action))
            {
                Content = JsonContent.Create(request)
            };
            if (!string.IsNullOrWhiteSpace(options.ApiKey))
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey);

            using var response = await Http.SendAsync(message, timeout.Token);
            CentralLicenseDecision? decision = null;
            try
            {
                decision = await response.Content.ReadFromJsonAsync<CentralLicenseDecision>(timeout.Token);
            }
            catch (System.Text.Json.JsonException)
            {
                // Se informa abajo con el código HTTP.
            }

            if (decision is null)
                return CentralLicenseDecision.Deny(
                    $"El servidor central de licencias respondió de forma no válida ({(int)response.StatusCode}).");

            return decision with
            {
                Allowed = decision.Allowed && response.IsSuccessStatusCode,
                Message = string.IsNullOrWhiteSpace(decision.Message)
                    ? (decision.Allowed ? "Licencia aprobada por el servidor central." : "Licencia rechazada por el servidor central.")
                    : decision.Message
            };
        }
        catch (Exception exception)
        {
            return CentralLicenseDecision.Deny(
                "No se pudo verificar la licencia con el servidor central: " + exception.Message);
        }
    }
}
