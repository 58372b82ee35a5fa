/*
 * Small file-system helpers for removing files and preparing directories before writing.
 */
namespace TelemedicineDicomListener.Utils;

public static class FileHelper
{
	public static void DeleteFileIfExists(string path)
	{
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	public static void DeleteFileIfEmpty(string path)
	{
		if (File.Exists(path) && new FileInfo(path).Length == 0)
		{
			File.Delete(path);
		}
	}

	public static void CreateNecessaryDirectories(string path)
	{
		// No extension means the path is a directory itself; "logs/a.txt" instead creates only
		// "logs".
		if (string.IsNullOrWhiteSpace(Path.GetExtension(path)))
			Directory.CreateDirectory(path);
		else
			new FileInfo(path).Directory.Create();
	}
}
