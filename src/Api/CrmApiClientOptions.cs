/*
 * Holds settings for calling the CRM API: base URL, optional API key and caller name.
 */
namespace TELTATRO.CRM.UI.Components.Api;

public class CrmApiClientOptions
{
    public string BaseUrl { get; set; } = "http://crm-api:80";
    public string? ApiKey { get; set; }
    public string Caller { get; set; } = "ourcrm-web";
}
