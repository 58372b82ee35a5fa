// .NET 5+ members that the program calls, supplied for .NET Framework 4.8 (run under Mono).
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The C# language looks this type up by name to allow init accessors and records; it needs no
    /// members.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}

namespace System
{
    internal static class NetCoreCompat
    {
        extension(IO.Path)
        {
            // Removes exactly one trailing separator unless the path is a root: "C:\data\" becomes
            // "C:\data", "a//" becomes "a/", while "C:\" and "/" stay as they are.
            public static string TrimEndingDirectorySeparator(string path)
                => path.Length > 1 && IO.Path.EndsInDirectorySeparator(path) && IO.Path.GetPathRoot(path) != path ? path.Substring(0, path.Length - 1) : path;

            // Checks both the primary and the alternate separator; null or empty input gives
            // false.
            public static bool EndsInDirectorySeparator(string path)
                => !string.IsNullOrEmpty(path) && (path[path.Length - 1] == IO.Path.DirectorySeparatorChar || path[path.Length - 1] == IO.Path.AltDirectorySeparatorChar);
        }

        extension(IO.File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                // With overwrite false nothing is deleted, and File.Move throws IOException if the
                // destination exists.
                if (overwrite && IO.File.Exists(destFileName))
                    IO.File.Delete(destFileName);
                IO.File.Move(sourceFileName, destFileName);
            }

            public static Threading.Tasks.Task WriteAllTextAsync(string path, string contents, Encoding encoding, Threading.CancellationToken cancellationToken = default)
            {
                // Cancellation is checked once, before the write; the write itself runs
                // synchronously, so the returned task is always already complete and write errors
                // are thrown from this call rather than through the task.
                cancellationToken.ThrowIfCancellationRequested();
                IO.File.WriteAllText(path, contents, encoding);
                return Threading.Tasks.Task.CompletedTask;
            }

            public static Threading.Tasks.Task WriteAllTextAsync(string path, string contents, Threading.CancellationToken cancellationToken = default)
                => IO.File.WriteAllTextAsync(path, contents, new UTF8Encoding(false), cancellationToken);
        }

        /// <summary>
        /// .NET Framework keeps the status only in the message ("... 401 (Unauthorized).").
        /// </summary>
        extension(HttpRequestException exception)
        {
            // Takes the first three-digit code from 100 to 599 followed by a space and an opening
            // parenthesis, so "404 (Not Found)" gives 404; a message without such a code gives
            // null.
            public HttpStatusCode? StatusCode
                => Regex.Match(exception.Message, @"\b([1-5]\d\d) \(") is { Success: true } match ? (HttpStatusCode)int.Parse(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// Remove returns false without error when the key is absent, so this works for new and
        /// existing keys alike; an existing value is replaced, not merged.
        /// </summary>
        public static void AddOrUpdate<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value) where TKey : class where TValue : class
        {
            table.Remove(key);
            table.Add(key, value);
        }

        /// <summary>
        /// The token is not passed on, here and in the two methods below, so these reads and copies
        /// cannot be cancelled through it.
        /// </summary>
        public static Threading.Tasks.Task<string> ReadAsStringAsync(this HttpContent content, Threading.CancellationToken cancellationToken)
            => content.ReadAsStringAsync();

        public static Threading.Tasks.Task<IO.Stream> ReadAsStreamAsync(this HttpContent content, Threading.CancellationToken cancellationToken)
            => content.ReadAsStreamAsync();

        public static Threading.Tasks.Task CopyToAsync(this HttpContent content, IO.Stream destination, Threading.CancellationToken cancellationToken)
            => content.CopyToAsync(destination);

        /// <summary>
        /// 81920 bytes is the default buffer size of Stream.CopyToAsync; unlike the HttpContent
        /// overloads, this one passes the token on.
        /// </summary>
        public static Threading.Tasks.Task CopyToAsync(this IO.Stream source, IO.Stream destination, Threading.CancellationToken cancellationToken)
            => source.CopyToAsync(destination, 81920, cancellationToken);

        /// <summary>
        /// Reads into a temporary array as long as the buffer and copies back only the bytes read,
        /// so a read of 0 at end of stream leaves the buffer untouched; each call allocates a new
        /// array.
        /// </summary>
        public static async Threading.Tasks.ValueTask<int> ReadAsync(this IO.Stream stream, Memory<byte> buffer, Threading.CancellationToken cancellationToken = default)
        {
            var array = new byte[buffer.Length];
            int read = await stream.ReadAsync(array, 0, array.Length, cancellationToken);
            array.AsMemory(0, read).CopyTo(buffer);
            return read;
        }

        public static Threading.Tasks.ValueTask WriteAsync(this IO.Stream stream, ReadOnlyMemory<byte> buffer, Threading.CancellationToken cancellationToken = default)
            => new Threading.Tasks.ValueTask(stream.WriteAsync(buffer.ToArray(), 0, buffer.Length, cancellationToken));
    }
}

namespace System.Windows.Forms
{
    public enum ListViewGroupCollapsedState
    {
        Default,
        Expanded,
        Collapsed,
    }

    /// <summary>
    /// Group subtitles, collapsing and title images are not drawn by this toolkit; the values are kept.
    /// </summary>
    internal static class ListViewGroupCompat
    {
        /// <summary>
        /// Holds each group's stored values by property name; the table keys groups weakly, so an
        /// entry goes away with its group.
        /// </summary>
        private static readonly ConditionalWeakTable<ListViewGroup, Dictionary<string, object>> Values = new();

        extension(ListViewGroup group)
        {
            // Setters create the group's dictionary on first use; getters go through Get, which
            // never creates one, so an unset value reads as null.
            public string Subtitle { get => (string)Get(group, "Subtitle"); set => Values.GetOrCreateValue(group)["Subtitle"] = value; }

            public string TitleImageKey { get => (string)Get(group, "TitleImageKey"); set => Values.GetOrCreateValue(group)["TitleImageKey"] = value; }

            // A group with no stored state reads as Default.
            public ListViewGroupCollapsedState CollapsedState { get => (ListViewGroupCollapsedState)(Get(group, "CollapsedState") ?? ListViewGroupCollapsedState.Default); set => Values.GetOrCreateValue(group)["CollapsedState"] = value; }
        }

        extension(ListView listView)
        {
            // Always reads as null and discards whatever is assigned.
            public ImageList GroupImageList { get => null; set { } }
        }

        private static object Get(ListViewGroup group, string name)
            => Values.TryGetValue(group, out var values) && values.TryGetValue(name, out var value) ? value : null;
    }
}

namespace Microsoft.EntityFrameworkCore
{
    using Microsoft.EntityFrameworkCore.Metadata;

    internal static class EntityFrameworkCoreCompat
    {
        /// <summary>
        /// Uses plain no-tracking, which does not resolve identities: the same row appearing twice
        /// in a result can come back as two separate instances.
        /// </summary>
        public static IQueryable<T> AsNoTrackingWithIdentityResolution<T>(this IQueryable<T> source) where T : class
            => source.AsNoTracking();

        /// <summary>
        /// The store object is ignored; the property's column name is returned whatever table is
        /// passed.
        /// </summary>
        public static string GetColumnName(this IProperty property, in StoreObjectIdentifier storeObject)
            => property.GetColumnName();
    }
}

namespace Microsoft.EntityFrameworkCore.Infrastructure
{
    using System.Linq.Expressions;
    using System.Reflection;

    internal static class ExpressionCompat
    {
        /// <summary>
        /// Unwraps one conversion, as in x =&gt; (object)x.Id, before taking the member; a body
        /// that is neither a member access nor a conversion of one throws InvalidCastException.
        /// </summary>
        public static MemberInfo GetMemberAccess(this LambdaExpression expression)
            => ((expression.Body as UnaryExpression)?.Operand as MemberExpression ?? (MemberExpression)expression.Body).Member;
    }
}

namespace Microsoft.EntityFrameworkCore.Metadata
{
    public readonly struct StoreObjectIdentifier
    {
        private StoreObjectIdentifier(string name, string schema)
        {
            Name = name;
            Schema = schema;
        }

        public string Name { get; }

        public string Schema { get; }

        public static StoreObjectIdentifier Table(string name, string schema) => new StoreObjectIdentifier(name, schema);
    }
}
