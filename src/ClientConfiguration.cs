using System.Configuration;

namespace TelemedicineDicomListener
{
    /// <summary>
    /// The cloud addresses, read from the appSettings of the program's .config file.
    /// </summary>
    public static class ClientConfiguration
    {
        public static string Portal_Url => ConfigurationManager.AppSettings[nameof(Portal_Url)];

        public static string XLoad_Url => ConfigurationManager.AppSettings[nameof(XLoad_Url)];

        public static string LKCloud_Url => ConfigurationManager.AppSettings[nameof(LKCloud_Url)];

        public static string Storage_BlobUrl => ConfigurationManager.AppSettings[nameof(Storage_BlobUrl)];
    }
}
