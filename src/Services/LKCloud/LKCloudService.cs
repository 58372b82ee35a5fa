/*
 * Calls an HTTP JSON API through one shared HttpClient whose base address comes from
 * ClientConfiguration. SetAuth replaces two key headers on that client. The two getters build
 * relative URLs that Get fetches, failing on any non-success status and deserializing
 * case-insensitively. The keys are sent only after SetAuth has been called, and because the
 * headers are shared, each change applies to every later request.
 */
using System.Net.Http;
using System.Text.Json;

namespace TelemedicineDicomListener.Services.LKCloud;

/// <summary>
/// The LKCloud scheduling service: appointments in a time window and their patients, authenticated
/// by the subscriber key and the site service key.
/// </summary>
public static class LKCloudService
{
    /// <summary>
    /// Static, so the base address is fixed once when the type is first used.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient { BaseAddress = new Uri(ClientConfiguration.LKCloud_Url) };
    private static readonly JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    public class LKCloudAppointment
    {
        public string Id { get; set; }
        public string PatientId { get; set; }
        public DateTime Start { get; set; }
        public string Type { get; set; }
        public TimeSpan? Duration { get; set; }
    }

    public class LKCloudPatient
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? PatientDateOfBirth { get; set; }
        public string ChartNumber { get; set; }
        public string Sex { get; set; }
    }

    public static void SetAuth(string subscriberKey, string siteServiceKey)
    {
        var headers = HttpClient.DefaultRequestHeaders;
        // Removing both headers first keeps repeated calls from stacking old values beside the new
        // ones.
        headers.Remove("X-Subscriber-Key");
        headers.Remove("X-Site-Service-Key");
        // Null keys become empty header values instead of leaving the headers out.
        headers.TryAddWithoutValidation("X-Subscriber-Key", subscriberKey ?? string.Empty);
        headers.TryAddWithoutValidation("X-Site-Service-Key", siteServiceKey ?? string.Empty);
    }

    public static Task<List<LKCloudAppointment>> GetAppointments(DateTime from, DateTime to)
        => Get<List<LKCloudAppointment>>($"api/appointments?from={from:yyyy-MM-ddTHH:mm:ss}&to={to:yyyy-MM-ddTHH:mm:ss}");

    /// <summary>
    /// The id is escaped so characters such as / or ? stay inside one path segment.
    /// </summary>
    public static Task<LKCloudPatient> GetPatient(string id) => Get<LKCloudPatient>($"api/patients/{Uri.EscapeDataString(id)}");

    private static async Task<T> Get<T>(string url)
    {
        using var response = await HttpClient.GetAsync(url);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonSerializerOptions);
    }
}
