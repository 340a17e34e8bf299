// Stand-in for TELTATRO.CQRS.Core (the maker's command library, not to be had): hands each
// command over HTTP to the CRM backend stand-in of the stand-in server, which applies it.
using System.Net.Http.Json;

namespace TELTATRO.CQRS.Core.CQRS;

public interface IMessageDispatcher
{
    /// <summary>
    /// Sends a command to the backend of the tenant (ARM when none is given). The backend applies
    /// it before answering, so waitForCompletion changes nothing here.
    /// </summary>
    Task SendCommand<T>(T command, string? tenantCode = null, CancellationToken ct = default, bool waitForCompletion = false) where T : class;
}

public class HttpMessageDispatcher : IMessageDispatcher
{
    private readonly HttpClient _http;

    public HttpMessageDispatcher(HttpClient http) => _http = http;

    public async Task SendCommand<T>(T command, string? tenantCode = null, CancellationToken ct = default, bool waitForCompletion = false) where T : class
    {
        var resp = await _http.PostAsJsonAsync($"commands/{tenantCode ?? "ARM"}/{typeof(T).Name}", command, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"{typeof(T).Name} failed: {await resp.Content.ReadAsStringAsync(ct)}");
    }
}
