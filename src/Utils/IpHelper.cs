/*
 * Fetches the public IP from an external service, caching it in static fields for three hours.
 */
namespace TelemedicineDicomListener.Utils;

public static class IpHelper
{
	private static string _myGlobalIp;
	private static DateTime _lastIpCheck = DateTime.MinValue;
	private const int IP_CHECK_INTERVAL_MINUTES = 180;
	public static async Task<string?> GetMyGlobalIpAsync()
	{
		if (_myGlobalIp != null && (DateTime.Now - _lastIpCheck).TotalMinutes <= IP_CHECK_INTERVAL_MINUTES)
			return _myGlobalIp;

		try
		{
			using var client = new HttpClient();
			string respMsg = await client.GetStringAsync("https://api.ipify.org");
			_myGlobalIp = respMsg;
			_lastIpCheck = DateTime.Now;
			return respMsg;
		}
		catch (Exception)
		{
			// Clearing the cache makes the next call query again rather than reuse a stale
			// address.
			_myGlobalIp = null;
			return null;
		}
	}
}
