/*
 * Percentage arithmetic, including scaling onto another whole and clamping to 0–100.
 */
using System;

namespace TelemedicineDicomListener.Utils;

public static class PercentageHelper
{
	public static double GetPercentage(double current, double total) => (current / total) * 100.0;

	public static int GetPercentageOfPart(int current, int total, int part)
	{
		double percentage = GetPercentage(current, total);
		// Scales the ratio onto part and floors it: 3 of 4 with part 10 gives 7.5, returned as 7.
		double result = ((percentage / 100) * part);
		return (int)Math.Floor(result);
	}

	public static int NormalizePercent(int percent)
	{
		if (percent < 0)
			return 0;

		if (percent > 100)
			return 100;

		return percent;
	}

	public static int NormalizePercent(double percent)
	{
		if (percent < 0)
			return 0;

		if (percent > 100)
			return 100;

		// Values inside the range are truncated, so 99.9 becomes 99.
		return (int)percent;
	}
}
