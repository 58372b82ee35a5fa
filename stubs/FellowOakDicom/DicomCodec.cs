// Stand-in for the DICOM library (namespace FellowOakDicom): data set encoding and decoding in the
// transfer syntaxes of PS3.5, written from the program's callers and the standard.
using System.IO.Compression;
using System.Text;

namespace FellowOakDicom
{
    internal static class DicomCodec
    {
        private const uint Undefined = 0xFFFFFFFF;

        public static void Write(Stream stream, DicomDataset dataset, DicomTransferSyntax syntax)
        {
            if (dataset.Count == 0) return;
            if (syntax.IsDeflate)
            {
                using var z = new DeflateStream(stream, CompressionLevel.Optimal, true);
                new Writer(z, true, false).WriteDataset(dataset, true);
                return;
            }
            new Writer(stream, syntax.IsExplicitVR, syntax.IsBigEndian).WriteDataset(dataset, true);
        }

        public static byte[] Encode(DicomDataset dataset, DicomTransferSyntax syntax)
        {
            var ms = new MemoryStream();
            Write(ms, dataset, syntax);
            return ms.ToArray();
        }

        public static DicomDataset Decode(byte[] data, DicomTransferSyntax syntax)
        {
            if (syntax.IsDeflate && data.Length > 0)
            {
                try
                {
                    using var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
                    var ms = new MemoryStream();
                    z.CopyTo(ms);
                    data = ms.ToArray();
                }
                catch (InvalidDataException e) { throw new DicomDataException("Invalid deflated data set", e); }
            }
            return new Reader(data, syntax.IsExplicitVR, syntax.IsBigEndian).ReadDataset(data.Length, false, true);
        }

        private static byte[] Swap(byte[] data, int unit)
        {
            var copy = (byte[])data.Clone();
            for (int i = 0; i + unit <= copy.Length; i += unit) Array.Reverse(copy, i, unit);
            return copy;
        }

        private sealed class Writer
        {
            private readonly Stream _s;
            private readonly bool _explicit, _be;

            public Writer(Stream s, bool explicitVr, bool bigEndian) { _s = s; _explicit = explicitVr; _be = bigEndian; }

            private void Bytes(byte[] b) => _s.Write(b, 0, b.Length);
            private void U16(ushort v) => Bytes(_be ? new[] { (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8) });
            private void U32(uint v) { var b = BitConverter.GetBytes(v); if (_be) Array.Reverse(b); Bytes(b); }
            private void Tag(ushort g, ushort e) { U16(g); U16(e); }

            private void Header(DicomTag tag, DicomVR vr, uint length)
            {
                Tag(tag.Group, tag.Element);
                if (!_explicit) { U32(length); return; }
                Bytes(Encoding.ASCII.GetBytes(vr.Code));
                if (vr.Is32BitLength) { U16(0); U32(length); }
                else U16((ushort)length);
            }

            public void WriteDataset(DicomDataset dataset, bool top)
            {
                foreach (var group in dataset.Where(i => i.Tag.Element != 0).GroupBy(i => i.Tag.Group))
                {
                    if (top && (group.Key == 0x0000 || group.Key == 0x0002))
                    {
                        var ms = new MemoryStream();
                        var w = new Writer(ms, _explicit, _be);
                        foreach (var item in group) w.WriteItem(item);
                        WriteItem(new DicomElement(new DicomTag(group.Key, 0), DicomVR.UL, BitConverter.GetBytes((uint)ms.Length)));
                        ms.WriteTo(_s);
                    }
                    else foreach (var item in group) WriteItem(item);
                }
            }

            private void WriteItem(DicomItem item)
            {
                if (item is DicomSequence sq)
                {
                    Header(sq.Tag, DicomVR.SQ, Undefined);
                    foreach (var ds in sq.Items)
                    {
                        Tag(0xFFFE, 0xE000); U32(Undefined);
                        WriteDataset(ds, false);
                        Tag(0xFFFE, 0xE00D); U32(0);
                    }
                    Tag(0xFFFE, 0xE0DD); U32(0);
                    return;
                }
                var e = (DicomElement)item;
                if (e.Encapsulated)
                {
                    Header(e.Tag, DicomVR.OB, Undefined);
                    Bytes(e.Buffer);
                    Tag(0xFFFE, 0xE0DD); U32(0);
                    return;
                }
                var vr = e.ValueRepresentation;
                var length = (uint)(e.Buffer.Length + (e.Buffer.Length & 1));
                Header(e.Tag, _explicit && !vr.Is32BitLength && length > 0xFFFF ? DicomVR.UN : vr, length);
                Bytes(_be && vr.UnitSize > 1 ? Swap(e.Buffer, vr.UnitSize) : e.Buffer);
                if ((e.Buffer.Length & 1) == 1) _s.WriteByte(vr.PaddingValue);
            }
        }

        private sealed class Reader
        {
            private readonly byte[] _b;
            private int _pos;
            private bool _explicit, _be;

            public Reader(byte[] data, bool explicitVr, bool bigEndian) { _b = data; _explicit = explicitVr; _be = bigEndian; }

            private void Need(long n)
            {
                if (n < 0 || _pos + n > _b.Length) throw new DicomDataException($"Unexpected end of DICOM data at offset {_pos}");
            }

            private ushort U16()
            {
                Need(2);
                var v = _be ? (_b[_pos] << 8) | _b[_pos + 1] : _b[_pos] | (_b[_pos + 1] << 8);
                _pos += 2;
                return (ushort)v;
            }

            private uint U32()
            {
                var (a, b) = (U16(), U16());
                return _be ? ((uint)a << 16) | b : ((uint)b << 16) | a;
            }

            public DicomDataset ReadDataset(int end, bool untilDelimiter, bool top = false)
            {
                var ds = new DicomDataset();
                while (_pos < end)
                {
                    if (top && end - _pos < 8) break;
                    var (g, e) = (U16(), U16());
                    if (g == 0xFFFE)
                    {
                        U32();
                        if (e == 0xE00D && untilDelimiter) return ds;
                        if (e == 0xE0DD || e == 0xE00D) continue;
                        throw new DicomDataException($"Unexpected item tag (FFFE,{e:X4}) at offset {_pos - 8}");
                    }
                    var item = ReadElement(new DicomTag(g, e));
                    if (e != 0) ds.AddOrUpdate(item);
                }
                return ds;
            }

            private DicomItem ReadElement(DicomTag tag)
            {
                DicomVR vr;
                uint length;
                if (_explicit)
                {
                    Need(2);
                    var code = Encoding.ASCII.GetString(_b, _pos, 2);
                    _pos += 2;
                    vr = DicomVR.Parse(code);
                    var long32 = vr?.Is32BitLength ?? true;
                    if (vr == null)
                    {
                        if (!code.All(c => c >= 'A' && c <= 'Z')) throw new DicomDataException($"Invalid VR for {tag} at offset {_pos - 6}");
                        vr = DicomVR.UN;
                    }
                    if (long32) { U16(); length = U32(); }
                    else length = U16();
                }
                else
                {
                    vr = DicomTag.GetVR(tag);
                    length = U32();
                }

                if (vr == DicomVR.SQ) return ReadSequence(tag, length);
                if (vr == DicomVR.UN && (length == Undefined || (length >= 8 && _pos + 4 <= _b.Length && _b[_pos] == 0xFE && _b[_pos + 1] == 0xFF && _b[_pos + 2] == 0x00 && _b[_pos + 3] == 0xE0)))
                {
                    var (ex, be, at) = (_explicit, _be, _pos);
                    _explicit = _be = false;
                    try { return ReadSequence(tag, length); }
                    catch (DicomDataException) when (length != Undefined) { _pos = at; }
                    finally { (_explicit, _be) = (ex, be); }
                }

                int start = _pos;
                if (length == Undefined)
                {
                    while (true)
                    {
                        var (g, e, l) = (U16(), U16(), U32());
                        if (g == 0xFFFE && e == 0xE0DD) break;
                        if (g != 0xFFFE || e != 0xE000) throw new DicomDataException($"Unexpected tag ({g:X4},{e:X4}) in encapsulated {tag}");
                        Need(l);
                        _pos += (int)l;
                    }
                    return new DicomElement(tag, DicomVR.OB, Slice(start, _pos - 8 - start)) { Encapsulated = true };
                }

                Need(length);
                _pos += (int)length;
                var data = Slice(start, (int)length);
                return new DicomElement(tag, vr, _be && vr.UnitSize > 1 ? Swap(data, vr.UnitSize) : data);
            }

            private byte[] Slice(int start, int count)
            {
                var data = new byte[count];
                Buffer.BlockCopy(_b, start, data, 0, count);
                return data;
            }

            private DicomSequence ReadSequence(DicomTag tag, uint length)
            {
                if (length != Undefined) Need(length);
                long end = length == Undefined ? long.MaxValue : _pos + length;
                var items = new List<DicomDataset>();
                while (_pos < end && _pos < _b.Length)
                {
                    var (g, e, l) = (U16(), U16(), U32());
                    if (g == 0xFFFE && e == 0xE0DD) break;
                    if (g != 0xFFFE || e != 0xE000) throw new DicomDataException($"Unexpected tag ({g:X4},{e:X4}) in sequence {tag}");
                    if (l == Undefined) items.Add(ReadDataset(_b.Length, true));
                    else
                    {
                        Need(l);
                        var itemEnd = _pos + (int)l;
                        items.Add(ReadDataset(itemEnd, false));
                        _pos = itemEnd;
                    }
                }
                if (length != Undefined && _pos != end) throw new DicomDataException($"Sequence {tag} does not match its length");
                return new DicomSequence(tag, items.ToArray());
            }
        }
    }
}
