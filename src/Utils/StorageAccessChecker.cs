using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelemedicineDicomListener.Utils
{
	/// <summary>
	/// Probes a well-known path under the configured blob storage URL and tells apart
	/// storage that refuses access from storage that answers, and from no answer at all.
	/// </summary>
	public static class StorageAccessChecker
	{
		private const string ProbePath = "access-probe/access-probe";

		/// <summary>
		/// One shared client with a 15-second limit. Hitting the limit raises
		/// TaskCanceledException, which is reported as Unknown.
		/// </summary>
		private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

		private static readonly Regex ErrorCodeRegex = new Regex("<Code>([^<]+)</Code>", RegexOptions.Compiled);

		public static async Task<(StorageAccessState State, string Details)> CheckAsync(CancellationToken cToken = default)
		{
			try
			{
				// A malformed configured URL throws here and is not caught. ProbePath replaces
				// everything after the last slash, so a base URL without a trailing slash loses
				// its final segment.
				var probeUrl = new Uri(new Uri(ClientConfiguration.Storage_BlobUrl), ProbePath);

				using var request = new HttpRequestMessage(HttpMethod.Get, probeUrl);
				using var response = await Client.SendAsync(request, cToken);

				string errorCode = response.Headers.TryGetValues("x-ms-error-code", out var codes)
					? codes.FirstOrDefault()
					: null;

				// the error code is taken from the headers first and only then from the body
				if (string.IsNullOrEmpty(errorCode))
				{
					string body = await response.Content.ReadAsStringAsync(cToken);
					// Only the first Code element in the body counts.
					var match = ErrorCodeRegex.Match(body);
					errorCode = match.Success ? match.Groups[1].Value : null;
				}

				string details = $"{(int)response.StatusCode} {response.StatusCode}, error code: {errorCode ?? "none"}";

				// 403 + AuthorizationFailure means access is refused, so it is its own state
				if (response.StatusCode == HttpStatusCode.Forbidden &&
					String.Equals(errorCode, "AuthorizationFailure", StringComparison.OrdinalIgnoreCase))
				{
					return (StorageAccessState.Denied, details);
				}

				// everything else (including a missing path) proves the host answered
				return (StorageAccessState.Allowed, details);
			}
			catch (HttpRequestException ex)
			{
				// Storage was not reached, so this is Unknown rather than Denied.
				return (StorageAccessState.Unknown, ex.Message);
			}
			catch (TaskCanceledException ex) when (!cToken.IsCancellationRequested)
			{
				// Only a timeout lands here. When the caller cancels, the exception goes back to
				// the caller.
				return (StorageAccessState.Unknown, ex.Message);
			}
		}
	}
}
