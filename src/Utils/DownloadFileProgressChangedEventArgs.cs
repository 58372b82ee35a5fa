namespace TelemedicineDicomListener.Utils;

public class DownloadFileProgressChangedEventArgs
{
	public DownloadFileProgressChangedEventArgs(
		long bytesReceived,
		long totalBytesToReceive,
		object? userState = null,
		int? progressPercentage = null)
	{
		BytesReceived = bytesReceived;
		TotalBytesToReceive = totalBytesToReceive;
		UserState = userState;

		// if total bytes is 0 or unknown (-1), we cannot calculate percentage and should not set it
		if (totalBytesToReceive > 0)
		{
			// The caller's percentage is kept when given; otherwise 50 of 200 bytes gives 25,
			// truncated toward zero.
			ProgressPercentage = progressPercentage ?? (int)PercentageHelper.GetPercentage(bytesReceived, totalBytesToReceive);
		}
	}

	public long BytesReceived { get; }

	public long TotalBytesToReceive { get; }

	public object? UserState { get; set; }

	public int ProgressPercentage { get; }
}
