/*
 * Outcome of a storage access check, which can also be undetermined.
 */
namespace TelemedicineDicomListener.Utils
{
    public enum StorageAccessState
    {
        Allowed,
        Denied,
        Unknown,
    }
}
