/*
 * Converts byte rates to decimal bit rates; 250000 bytes per second gives 2000 kbit/s or 2 Mbit/s.
 */
namespace TelemedicineDicomListener.Utils;

public static class NetworkHelper
{
	public static decimal ToKilobitsPerSecond(long bytesPerSecond) => (decimal)(bytesPerSecond / 125.0); // 8 bits per byte / 1000

	public static decimal ToMegabitsPerSecond(long bytesPerSecond) => (decimal)(bytesPerSecond / 125000.0); // (8 / 1000) / 1000
}
