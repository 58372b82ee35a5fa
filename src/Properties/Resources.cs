/*
 * Gives typed access to embedded bitmaps and one string by looking them up by name through a
 * lazily created ResourceManager, using the optional Culture override.
 */
using System.Globalization;
using System.Resources;

namespace TelemedicineDicomListener.Properties
{
    /// <summary>Strongly typed access to Properties/Resources.resx.</summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        /// <summary>
        /// Built on first use. The ??= has no lock, so concurrent first calls may each build a
        /// manager, and the last one assigned is kept.
        /// </summary>
        internal static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("TelemedicineDicomListener.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// GetObject returns null for a missing name and the cast passes null through; a resource
        /// of another type throws InvalidCastException.
        /// </summary>
        private static System.Drawing.Bitmap Bitmap(string name) => (System.Drawing.Bitmap)ResourceManager.GetObject(name, Culture);

        /// <summary>
        /// Each property reads the resource again on every access. Because nameof ties the key to
        /// the property name, renaming a property changes the key it looks up.
        /// </summary>
        internal static System.Drawing.Bitmap ok => Bitmap(nameof(ok));
        internal static System.Drawing.Bitmap user => Bitmap(nameof(user));
        internal static System.Drawing.Bitmap cloud0 => Bitmap(nameof(cloud0));
        internal static System.Drawing.Bitmap error => Bitmap(nameof(error));
        internal static System.Drawing.Bitmap file => Bitmap(nameof(file));
        internal static System.Drawing.Bitmap folder => Bitmap(nameof(folder));
        internal static System.Drawing.Bitmap server => Bitmap(nameof(server));
        internal static System.Drawing.Bitmap server_error => Bitmap(nameof(server_error));
        internal static System.Drawing.Bitmap server_delete => Bitmap(nameof(server_delete));

        /// <summary>
        /// Read with GetString, so the resource must be a string entry.
        /// </summary>
        internal static string update_bat => ResourceManager.GetString(nameof(update_bat), Culture);
    }
}
