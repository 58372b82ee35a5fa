/*
 * Counts pages by ceiling division for int or long totals.
 */
namespace TelemedicineDicomListener.Utils;

public static class PaginationHelper
{
	public static int TotalPages(int totalItems, int perPage)
	{
		int normalPages = totalItems / perPage;
		int lastPageIfHasNotEnoughItems = totalItems % perPage;

		// A remainder adds a partial page: 25 items at 10 per page give 2 + 1 = 3; perPage 0
		// throws.
		return lastPageIfHasNotEnoughItems == 0
			? normalPages
			: normalPages + 1;
	}

	public static long TotalPages(long totalItems, int perPage)
	{
		long normalPages = totalItems / perPage;
		long lastPageIfHasNotEnoughItems = totalItems % perPage;

		return lastPageIfHasNotEnoughItems == 0
			? normalPages
			: normalPages + 1;
	}
}
