// Stand-in for the DICOM library (namespace FellowOakDicom): data sets, elements, sequences, value
// conversion and date ranges (PS3.5), written from the program's callers and the standard.
using System.Collections;
using System.Globalization;
using System.Text;

namespace FellowOakDicom
{
    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag, DicomVR vr) { Tag = tag; ValueRepresentation = vr; }
        public DicomTag Tag { get; }
        public DicomVR ValueRepresentation { get; }
        public override string ToString() => $"{Tag} {ValueRepresentation} {Tag.Name}";
    }

    public class DicomElement : DicomItem
    {
        public DicomElement(DicomTag tag, DicomVR vr, byte[] data) : base(tag, vr) { Buffer = data ?? Array.Empty<byte>(); }

        internal byte[] Buffer { get; }
        internal bool Encapsulated { get; set; }

        internal object[] GetValues(Encoding encoding)
        {
            var vr = ValueRepresentation;
            if (Encapsulated) return Buffer.Cast<object>().ToArray();
            // An element with VR UN is decoded here as backslash-separated text, so its values
            // come back as strings. The library keeps UN values as raw bytes, so reading such an
            // element gives different values and types in this stub.
            if (vr.IsString || vr == DicomVR.UN)
            {
                var s = encoding.GetString(Buffer).TrimEnd(' ', '\0');
                if (s.Length == 0) return Array.Empty<object>();
                if (!vr.IsMultiValueString && vr != DicomVR.UN) return new object[] { s };
                return s.Split('\\').Select(v => (object)v.TrimEnd(' ', '\0')).ToArray();
            }
            var b = Buffer;
            int size = vr == DicomVR.AT ? 4 : vr.UnitSize, n = b.Length / size;
            var values = new object[n];
            for (int i = 0, o = 0; i < n; i++, o += size)
                values[i] = vr.Code switch
                {
                    "US" or "OW" => BitConverter.ToUInt16(b, o),
                    "SS" => BitConverter.ToInt16(b, o),
                    "UL" or "OL" => BitConverter.ToUInt32(b, o),
                    "SL" => BitConverter.ToInt32(b, o),
                    "FL" or "OF" => BitConverter.ToSingle(b, o),
                    "FD" or "OD" => BitConverter.ToDouble(b, o),
                    "SV" => BitConverter.ToInt64(b, o),
                    "UV" or "OV" => BitConverter.ToUInt64(b, o),
                    "AT" => new DicomTag(BitConverter.ToUInt16(b, o), BitConverter.ToUInt16(b, o + 2)),
                    _ => (object)b[o],
                };
            return values;
        }

        internal string ValueText(Encoding encoding)
        {
            if (Encapsulated) return $"<encapsulated, {Buffer.Length} bytes>";
            var vr = ValueRepresentation;
            if (vr.IsString)
            {
                var s = encoding.GetString(Buffer).TrimEnd(' ', '\0');
                return s.Length > 80 ? s.Substring(0, 80) + "..." : s;
            }
            if (vr.Is32BitLength && Buffer.Length > 16) return $"<{Buffer.Length} bytes>";
            var v = GetValues(encoding);
            return string.Join("\\", v.Take(8).Select(x => x is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : x.ToString())) + (v.Length > 8 ? "\\..." : "");
        }
    }

    public class DicomSequence : DicomItem, IEnumerable<DicomDataset>
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag, DicomVR.SQ)
        {
            Items = new List<DicomDataset>((items ?? Array.Empty<DicomDataset>()).Where(i => i != null));
        }

        public IList<DicomDataset> Items { get; }
        public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<uint, DicomItem> _items = new SortedDictionary<uint, DicomItem>();
        internal DicomDataset Parent;

        public DicomDataset() { }
        public DicomDataset(IEnumerable<DicomItem> items) { foreach (var i in items ?? Array.Empty<DicomItem>()) if (i != null) Set(i); }

        public int Count => _items.Count;

        internal Encoding TextEncoding =>
            _items.TryGetValue(DicomTag.SpecificCharacterSet.Value, out var cs) && cs is DicomElement e && e.Buffer.Length > 0
                ? CharacterSets.Get(CharacterSets.Latin1.GetString(e.Buffer))
                : Parent?.TextEncoding ?? CharacterSets.Latin1;

        private void Set(DicomItem item)
        {
            if (item is DicomSequence sq) foreach (var ds in sq.Items) ds.Parent = this;
            _items[item.Tag.Value] = item;
        }

        private void ThrowIfExists(DicomTag tag)
        {
            if (Contains(tag)) throw new DicomDataException($"A DICOM item with tag {tag} already exists in the dataset");
        }

        public DicomDataset Add(params DicomItem[] items)
        {
            foreach (var i in items.Where(i => i != null)) { ThrowIfExists(i.Tag); Set(i); }
            return this;
        }

        public DicomDataset AddOrUpdate(params DicomItem[] items)
        {
            foreach (var i in items.Where(i => i != null)) Set(i);
            return this;
        }

        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            ThrowIfExists(tag);
            Set(CreateItem(tag, values));
            return this;
        }

        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
        {
            Set(CreateItem(tag, values));
            return this;
        }

        private DicomItem CreateItem<T>(DicomTag tag, T[] values)
        {
            values ??= Array.Empty<T>();
            var vr = DicomTag.GetVR(tag);
            if (vr == DicomVR.SQ || typeof(DicomDataset).IsAssignableFrom(typeof(T)))
                return new DicomSequence(tag, values.OfType<DicomDataset>().ToArray());
            if (vr == DicomVR.UN && typeof(T) != typeof(byte) && typeof(T) != typeof(byte[])) vr = DicomVR.LO;
            return new DicomElement(tag, vr, ValueCodec.Encode(vr, values.Cast<object>().ToArray(), TextEncoding));
        }

        public bool Contains(DicomTag tag) => _items.ContainsKey(tag.Value);

        public DicomDataset Remove(params DicomTag[] tags)
        {
            foreach (var t in tags) _items.Remove(t.Value);
            return this;
        }

        private T GetDicomItem<T>(DicomTag tag) where T : DicomItem => _items.TryGetValue(tag.Value, out var i) ? i as T : null;

        public DicomSequence GetSequence(DicomTag tag) =>
            GetDicomItem<DicomSequence>(tag) ?? throw new DicomDataException($"Tag: {tag} not found in dataset or not a sequence");

        private object[] RawValues(DicomTag tag)
        {
            if (!_items.TryGetValue(tag.Value, out var item)) return null;
            return item is DicomSequence sq ? sq.Items.Cast<object>().ToArray() : ((DicomElement)item).GetValues(TextEncoding);
        }

        private bool TryConvertAll<T>(DicomTag tag, object[] raw, out T[] values)
        {
            values = new T[raw.Length];
            var vr = DicomTag.GetVR(tag);
            if (_items.TryGetValue(tag.Value, out var item)) vr = item.ValueRepresentation;
            for (int i = 0; i < raw.Length; i++)
                if (!ValueCodec.TryConvert(raw[i], vr, out values[i])) return false;
            return true;
        }

        public bool TryGetValues<T>(DicomTag tag, out T[] values)
        {
            values = null;
            var raw = RawValues(tag);
            return raw != null && TryConvertAll(tag, raw, out values);
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            var raw = RawValues(tag) ?? throw new DicomDataException($"Tag: {tag} not found in dataset");
            if (raw.Length != 1) throw new DicomDataException($"Tag: {tag} has {raw.Length} values, a single value was expected");
            if (!ValueCodec.TryConvert(raw[0], _items[tag.Value].ValueRepresentation, out T value))
                throw new DicomDataException($"Tag: {tag} value cannot be converted to {typeof(T).Name}");
            return value;
        }

        public bool TryGetSingleValue<T>(DicomTag tag, out T value)
        {
            value = default;
            var raw = RawValues(tag);
            return raw != null && raw.Length == 1 && ValueCodec.TryConvert(raw[0], _items[tag.Value].ValueRepresentation, out value);
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => TryGetSingleValue(tag, out T v) ? v : defaultValue;

        private bool TryGetString(DicomTag tag, out string value)
        {
            value = null;
            if (!_items.TryGetValue(tag.Value, out var item) || item is not DicomElement e) return false;
            value = e.ValueRepresentation.IsString || e.ValueRepresentation == DicomVR.UN
                ? TextEncoding.GetString(e.Buffer).TrimEnd(' ', '\0')
                : string.Join("\\", e.GetValues(TextEncoding).Select(x => x is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : x.ToString()));
            return true;
        }

        public string GetString(DicomTag tag) => TryGetString(tag, out var s) ? s : throw new DicomDataException($"Tag: {tag} not found in dataset");

        public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString()
        {
            var sb = new StringBuilder();
            Dump(sb, "");
            return sb.ToString().TrimEnd();
        }

        private void Dump(StringBuilder sb, string indent)
        {
            foreach (var item in _items.Values)
            {
                sb.Append(indent).Append(item).Append(": ");
                if (item is DicomSequence sq)
                {
                    sb.Append(sq.Items.Count).AppendLine(" item(s)");
                    foreach (var ds in sq.Items) { sb.Append(indent).AppendLine("  > item"); ds.Dump(sb, indent + "    "); }
                }
                else sb.AppendLine(((DicomElement)item).ValueText(TextEncoding));
            }
        }
    }

    public class DicomDateRange
    {
        public DicomDateRange() : this(DateTime.MinValue, DateTime.MaxValue) { }
        public DicomDateRange(DateTime minimum, DateTime maximum) { Minimum = minimum; Maximum = maximum; }

        public DateTime Minimum { get; set; }
        public DateTime Maximum { get; set; }

        internal string ToDicomString(DicomVR vr)
        {
            var format = vr == DicomVR.TM ? "HHmmss" : vr == DicomVR.DT ? "yyyyMMddHHmmss" : "yyyyMMdd";
            string F(DateTime d) => d == DateTime.MinValue || d == DateTime.MaxValue ? "" : d.ToString(format, CultureInfo.InvariantCulture);
            var (a, b) = (F(Minimum), F(Maximum));
            return a.Length == 0 && b.Length == 0 ? "" : a + "-" + b;
        }

        public override string ToString() => ToDicomString(DicomVR.DA);
    }

    public class DicomDateTime : DicomElement
    {
        public DicomDateTime(DicomTag tag, string value) : base(tag, DicomVR.DT, ValueCodec.Encode(DicomVR.DT, new object[] { value }, CharacterSets.Latin1)) { }

        public T Get<T>()
        {
            var s = CharacterSets.Latin1.GetString(Buffer).Trim(' ', '\0');
            if (typeof(T) == typeof(DicomDateRange)) return (T)(object)ParseRange(s);
            if (typeof(T) == typeof(string)) return (T)(object)s;
            if (ValueCodec.TryConvert(s, DicomVR.DT, out T value)) return value;
            throw new DicomDataException($"Tag: {Tag} value '{s}' cannot be converted to {typeof(T).Name}");
        }

        private DicomDateRange ParseRange(string s)
        {
            try
            {
                var dash = s.IndexOf('-');
                if (dash < 0)
                {
                    var v = ValueCodec.ParseDateTime(s, DicomVR.DT);
                    return new DicomDateRange(v, v.AddDays(1).AddMilliseconds(-1));
                }
                var (a, b) = (s.Substring(0, dash).Trim(), s.Substring(dash + 1).Trim());
                return new DicomDateRange(a.Length == 0 ? DateTime.MinValue : ValueCodec.ParseDateTime(a, DicomVR.DT),
                                          b.Length == 0 ? DateTime.MaxValue : b.Length == 8 ? ValueCodec.ParseDateTime(b, DicomVR.DT).AddDays(1).AddMilliseconds(-1) : ValueCodec.ParseDateTime(b, DicomVR.DT));
            }
            catch (Exception e) when (e is not DicomDataException)
            {
                throw new DicomDataException($"Tag: {Tag} value '{s}' is not a valid date range", e);
            }
        }
    }

    internal static class CharacterSets
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        internal static Encoding Get(string specificCharacterSet)
        {
            // Only the first non-empty term of Specific Character Set is used, and the whole value
            // is decoded with that one encoding. ISO 2022 escape sequences and any later terms are
            // ignored, whereas the library switches character sets at code extensions.
            var term = specificCharacterSet.Split('\\').Select(t => t.Trim(' ', '\0')).FirstOrDefault(t => t.Length > 0) ?? "";
            term = term.Replace("ISO 2022 IR ", "ISO_IR ");
            int cp = term switch
            {
                "ISO_IR 192" => 65001, "GB18030" => 54936, "GBK" => 936, "ISO_IR 100" => 28591, "ISO_IR 101" => 28592,
                "ISO_IR 109" => 28593, "ISO_IR 110" => 28594, "ISO_IR 144" => 28595, "ISO_IR 127" => 28596, "ISO_IR 126" => 28597,
                "ISO_IR 138" => 28598, "ISO_IR 148" => 28599, "ISO_IR 13" => 932, "ISO_IR 166" => 874, "ISO_IR 203" => 28605,
                _ => 28591,
            };
            if (cp == 65001) return new UTF8Encoding(false);
            try { return Encoding.GetEncoding(cp); } catch { return Latin1; }
        }
    }

    internal static class ValueCodec
    {
        internal static byte[] Encode(DicomVR vr, object[] values, Encoding encoding)
        {
            if (vr.IsString)
            {
                var bytes = encoding.GetBytes(string.Join("\\", values.Select(v => Format(v, vr))));
                return bytes.Length % 2 == 0 ? bytes : bytes.Concat(new[] { vr.PaddingValue }).ToArray();
            }
            var ms = new MemoryStream();
            foreach (var v in values)
            {
                if (v is byte[] raw) { ms.Write(raw, 0, raw.Length); continue; }
                if (v is DicomTag t) { Write(ms, BitConverter.GetBytes(t.Group)); Write(ms, BitConverter.GetBytes(t.Element)); continue; }
                var items = v is string s ? s.Split('\\').Select(x => x.Trim()).Where(x => x.Length > 0).Cast<object>() : new[] { v };
                foreach (var item in items.Where(x => x != null))
                {
                    var n = item is string str ? (object)double.Parse(str, NumberStyles.Float, CultureInfo.InvariantCulture) : item;
                    if (n is DateTime || n is bool) throw new DicomDataException($"Value '{n}' cannot be stored with VR {vr}");
                    byte[] b = vr.Code switch
                    {
                        "US" or "OW" => BitConverter.GetBytes(Convert.ToUInt16(n, CultureInfo.InvariantCulture)),
                        "SS" => BitConverter.GetBytes(Convert.ToInt16(n, CultureInfo.InvariantCulture)),
                        "UL" or "OL" => BitConverter.GetBytes(Convert.ToUInt32(n, CultureInfo.InvariantCulture)),
                        "SL" => BitConverter.GetBytes(Convert.ToInt32(n, CultureInfo.InvariantCulture)),
                        "FL" or "OF" => BitConverter.GetBytes(Convert.ToSingle(n, CultureInfo.InvariantCulture)),
                        "FD" or "OD" => BitConverter.GetBytes(Convert.ToDouble(n, CultureInfo.InvariantCulture)),
                        "SV" => BitConverter.GetBytes(Convert.ToInt64(n, CultureInfo.InvariantCulture)),
                        "UV" or "OV" => BitConverter.GetBytes(Convert.ToUInt64(n, CultureInfo.InvariantCulture)),
                        _ => new[] { Convert.ToByte(n, CultureInfo.InvariantCulture) },
                    };
                    Write(ms, b);
                }
            }
            if (ms.Length % 2 == 1) ms.WriteByte(0);
            return ms.ToArray();
        }

        private static void Write(Stream s, byte[] b) => s.Write(b, 0, b.Length);

        private static string Format(object v, DicomVR vr)
        {
            switch (v)
            {
                case null: return "";
                case string s: return s;
                case DateTime d:
                    return d.ToString(vr == DicomVR.DA ? "yyyyMMdd" : vr == DicomVR.TM ? "HHmmss" : "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                case DicomDateRange r: return r.ToDicomString(vr);
                case DicomUID u: return u.UID;
                case DicomTransferSyntax ts: return ts.UID.UID;
                case double or float:
                    var x = Convert.ToDouble(v);
                    var t = x.ToString("R", CultureInfo.InvariantCulture);
                    return t.Length <= 16 ? t : x.ToString("G10", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static bool TryConvert<T>(object raw, DicomVR vr, out T result)
        {
            result = default;
            if (raw == null) return false;
            var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object r;
                if (raw is T direct) r = direct;
                else if (raw is DicomDataset) return false;
                else if (t == typeof(string)) r = raw is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : raw.ToString();
                else if (raw is string s)
                {
                    if (t == typeof(DateTime)) r = ParseDateTime(s, vr);
                    else if (t == typeof(DicomUID)) r = DicomUID.Parse(s);
                    else if (t == typeof(DicomTransferSyntax)) r = DicomTransferSyntax.Lookup(s);
                    else if (t.IsEnum) r = Enum.Parse(t, s.Trim(), true);
                    else if (t == typeof(double) || t == typeof(float))
                        r = Convert.ChangeType(double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
                    else r = Convert.ChangeType(decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
                }
                else if (t.IsEnum) r = Enum.ToObject(t, raw);
                else r = Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
                result = (T)r;
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static DateTime ParseDateTime(string s, DicomVR vr)
        {
            s = s.Trim();
            if (vr == DicomVR.TM) return DateTime.MinValue.Add(ParseTime(s));
            if (s.Length == 10 && s[4] == '.' && s[7] == '.') s = s.Replace(".", "");
            if (vr == DicomVR.DA && (s.Length != 8 || !s.All(char.IsDigit))) throw new FormatException($"'{s}' is not a DICOM date");
            var cut = s.IndexOfAny(new[] { '+', '-' }, Math.Min(4, s.Length));
            if (cut > 0) s = s.Substring(0, cut);
            int Part(int at, int len, int def) => s.Length >= at + len ? int.Parse(s.Substring(at, len), NumberStyles.None, CultureInfo.InvariantCulture) : def;
            var date = new DateTime(Part(0, 4, 0), Part(4, 2, 1), Part(6, 2, 1));
            return s.Length > 8 ? date.Add(ParseTime(s.Substring(8))) : date;
        }

        private static TimeSpan ParseTime(string s)
        {
            s = s.Replace(":", "");
            var dot = s.IndexOf('.');
            var frac = dot >= 0 ? s.Substring(dot + 1) : "";
            if (dot >= 0) s = s.Substring(0, dot);
            if (s.Length < 2 || s.Length % 2 == 1 || s.Length > 6 || !s.All(char.IsDigit) || !frac.All(char.IsDigit)) throw new FormatException($"'{s}' is not a DICOM time");
            int Part(int at) => s.Length >= at + 2 ? int.Parse(s.Substring(at, 2), CultureInfo.InvariantCulture) : 0;
            var ticks = frac.Length == 0 ? 0 : long.Parse(frac.PadRight(7, '0').Substring(0, 7), CultureInfo.InvariantCulture);
            var (h, m, sec) = (Part(0), Part(2), Part(4));
            if (h > 23 || m > 59 || sec > 60) throw new FormatException($"'{s}' is not a DICOM time");
            return new TimeSpan(h, m, Math.Min(sec, 59)) + TimeSpan.FromTicks(ticks);
        }
    }
}
