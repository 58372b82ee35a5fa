using System;

namespace TelemedicineDicomListener.Services.UpdateService;

public static class ApplicationUpdateChecker
{
    /// <summary>
    /// Gets the current program version from the executable file version.
    /// </summary>
    public static Version GetCurrentVersion()
    {
        string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.ExecutablePath).FileVersion;

        if (!Version.TryParse(fileVersion, out Version version))
        {
            // An unparsable file version gives 0.0.0, so any valid latest version counts as newer.
            return new Version(0, 0, 0);
        }

        // A missing build part is -1 in Version and becomes 0: "30.9" compares as 30.9.0. The
        // revision is dropped.
        return new Version(Math.Max(version.Major, 0), Math.Max(version.Minor, 0), Math.Max(version.Build, 0));
    }

    /// <summary>
    /// Checks whether the latest version is newer than the current program version.
    /// </summary>
    public static bool IsUpdateAvailable(string latestVersion)
    {
        if (!TryParseThreePartVersion(latestVersion, out Version version))
        {
            return false;
        }

        return version > GetCurrentVersion();
    }

    /// <summary>
    /// Parses version strings like 30.9.2 into Major, Minor, Build.
    /// </summary>
    private static bool TryParseThreePartVersion(string value, out Version version)
    {
        version = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string[] parts = value.Trim().Split('.');

        if (parts.Length != 3 ||
            !int.TryParse(parts[0], out int major) ||
            !int.TryParse(parts[1], out int minor) ||
            !int.TryParse(parts[2], out int build))
        {
            return false;
        }

        // int.TryParse accepts a sign, so "-1" parses and has to be rejected here.
        if (major < 0 || minor < 0 || build < 0)
        {
            return false;
        }

        version = new Version(major, minor, build);
        return true;
    }
}
