// Stand-in for the DICOM library (namespace FellowOakDicom.Network): associations, presentation
// contexts and the upper layer PDUs (PS3.8), written from the program's callers and the standard.
using System.Collections;
using System.Text;

namespace FellowOakDicom.Network
{
    public enum DicomPresentationContextResult : byte
    {
        Accept = 0, RejectUser = 1, RejectNoReason = 2, RejectAbstractSyntaxNotSupported = 3, RejectTransferSyntaxesNotSupported = 4, Proposed = 255
    }

    public enum DicomRejectResult : byte { Permanent = 1, Transient = 2 }

    public enum DicomRejectSource : byte { ServiceUser = 1, ServiceProviderACSE = 2, ServiceProviderPresentation = 3 }

    public enum DicomRejectReason : byte
    {
        NoReasonGiven = 1, ApplicationContextNotSupported = 2, CallingAENotRecognized = 3, CalledAENotRecognized = 7
    }

    public enum DicomAbortSource : byte { ServiceUser = 0, Unknown = 1, ServiceProvider = 2 }

    public enum DicomAbortReason : byte
    {
        NotSpecified = 0, UnrecognizedPDU = 1, UnexpectedPDU = 2, Reserved = 3, UnrecognizedPDUParameter = 4, UnexpectedPDUParameter = 5, InvalidPDUParameter = 6
    }

    public class DicomNetworkException : Exception
    {
        public DicomNetworkException(string message) : base(message) { }
    }

    public class DicomAssociationRejectedException : DicomNetworkException
    {
        public DicomAssociationRejectedException(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
            : base($"Association rejected: {result} {source} {reason}") { }
    }

    public class DicomAssociationAbortedException : DicomNetworkException
    {
        public DicomAssociationAbortedException(DicomAbortSource source, DicomAbortReason reason)
            : base($"Association aborted: {source} {reason}") { }
    }

    public sealed class DicomPresentationContext
    {
        private readonly List<DicomTransferSyntax> _syntaxes = new List<DicomTransferSyntax>();

        public DicomPresentationContext(byte pcid, DicomUID abstractSyntax) : this(pcid, abstractSyntax, null, null) { }

        public DicomPresentationContext(byte pcid, DicomUID abstractSyntax, bool? userRole, bool? providerRole)
        {
            ID = pcid; AbstractSyntax = abstractSyntax; UserRole = userRole; ProviderRole = providerRole;
        }

        public byte ID { get; internal set; }
        public DicomUID AbstractSyntax { get; }
        public bool? UserRole { get; internal set; }
        public bool? ProviderRole { get; internal set; }
        public DicomPresentationContextResult Result { get; private set; } = DicomPresentationContextResult.Proposed;
        public DicomTransferSyntax AcceptedTransferSyntax { get; private set; }

        public void AddTransferSyntax(DicomTransferSyntax ts)
        {
            if (ts != null && !_syntaxes.Contains(ts)) _syntaxes.Add(ts);
        }

        public bool HasTransferSyntax(DicomTransferSyntax ts) => _syntaxes.Contains(ts);

        public IList<DicomTransferSyntax> GetTransferSyntaxes() => _syntaxes.AsReadOnly();

        public void SetResult(DicomPresentationContextResult result) =>
            SetResult(result, result == DicomPresentationContextResult.Accept ? _syntaxes.FirstOrDefault() : null);

        public void SetResult(DicomPresentationContextResult result, DicomTransferSyntax acceptedTransferSyntax)
        {
            if (result == DicomPresentationContextResult.Accept && acceptedTransferSyntax == null) result = DicomPresentationContextResult.RejectTransferSyntaxesNotSupported;
            Result = result;
            AcceptedTransferSyntax = result == DicomPresentationContextResult.Accept ? acceptedTransferSyntax : null;
        }

        public bool AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
        {
            foreach (var ts in acceptedTransferSyntaxes ?? Array.Empty<DicomTransferSyntax>())
            {
                if (!HasTransferSyntax(ts)) continue;
                SetResult(DicomPresentationContextResult.Accept, ts);
                return true;
            }
            SetResult(DicomPresentationContextResult.RejectTransferSyntaxesNotSupported);
            return false;
        }

        public static IReadOnlyCollection<DicomPresentationContext> GetScpRolePresentationContextsFromStorageUids(
            DicomStorageCategory category, params DicomTransferSyntax[] transferSyntaxes)
        {
            var list = new List<DicomPresentationContext>();
            foreach (var uid in DicomUID.StorageUids(category))
            {
                var pc = new DicomPresentationContext(0, uid, false, true);
                foreach (var ts in transferSyntaxes) pc.AddTransferSyntax(ts);
                list.Add(pc);
            }
            return list.AsReadOnly();
        }

        internal DicomPresentationContext Proposal(byte id)
        {
            var pc = new DicomPresentationContext(id, AbstractSyntax, UserRole, ProviderRole);
            foreach (var ts in _syntaxes) pc.AddTransferSyntax(ts);
            return pc;
        }

        public override string ToString() => $"[{ID}] {AbstractSyntax} {Result} {AcceptedTransferSyntax}";
    }

    public sealed class DicomPresentationContextCollection : IEnumerable<DicomPresentationContext>
    {
        private readonly SortedDictionary<byte, DicomPresentationContext> _pcs = new SortedDictionary<byte, DicomPresentationContext>();

        public int Count => _pcs.Count;
        /// <summary>
        /// An unknown ID gives null in this stub, while the library's indexer reads its sorted
        /// dictionary directly and throws KeyNotFoundException.
        /// </summary>
        public DicomPresentationContext this[byte id] => _pcs.TryGetValue(id, out var pc) ? pc : null;
        public void Add(DicomPresentationContext pc) => _pcs[pc.ID] = pc;

        public IEnumerator<DicomPresentationContext> GetEnumerator() => _pcs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DicomAssociation
    {
        public DicomAssociation() { }
        public DicomAssociation(string callingAe, string calledAe) { CallingAE = callingAe; CalledAE = calledAe; }

        public string CallingAE { get; set; }
        public string CalledAE { get; set; }
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; }
        public uint MaximumPDULength { get; set; }
        public DicomPresentationContextCollection PresentationContexts { get; } = new DicomPresentationContextCollection();

        public override string ToString() =>
            $"{CallingAE} -> {CalledAE} ({RemoteHost}:{RemotePort}), max PDU {MaximumPDULength}" +
            string.Concat(PresentationContexts.Select(pc => Environment.NewLine + "  " + pc));
    }

    // PS3.8 section 9.3: PDU encoding and decoding.
    internal static class Pdu
    {
        public const byte AssociateRQ = 1, AssociateAC = 2, AssociateRJ = 3, PData = 4, ReleaseRQ = 5, ReleaseRP = 6, Abort = 7;
        public const string ApplicationContext = "1.2.840.10008.3.1.1.1";
        private static string ImplementationClassUID => DicomFileMetaInformation.StandInImplementationClassUID.UID;
        private const string ImplementationVersion = DicomFileMetaInformation.StandInImplementationVersionName;

        private sealed class Builder
        {
            private readonly MemoryStream _ms = new MemoryStream();
            public Builder Byte(int b) { _ms.WriteByte((byte)b); return this; }
            public Builder UShort(int v) => Byte(v >> 8).Byte(v);
            public Builder UInt(uint v) => UShort((int)(v >> 16)).UShort((int)(v & 0xFFFF));
            public Builder Bytes(byte[] b) { _ms.Write(b, 0, b.Length); return this; }
            public Builder Ascii(string s) => Bytes(Encoding.ASCII.GetBytes(s ?? string.Empty));
            public Builder AE(string s) => Ascii((s ?? string.Empty).PadRight(16).Substring(0, 16));

            public Builder Item(int type, Action<Builder> body)
            {
                Byte(type).Byte(0);
                var pos = _ms.Position;
                UShort(0);
                body(this);
                var end = _ms.Position;
                var len = (int)(end - pos - 2);
                _ms.Position = pos; UShort(len); _ms.Position = end;
                return this;
            }

            public byte[] ToPdu(byte type)
            {
                var body = _ms.ToArray();
                var b = new Builder().Byte(type).Byte(0).UInt((uint)body.Length).Bytes(body);
                return b._ms.ToArray();
            }
        }

        public static byte[] Simple(byte type, int b2 = 0, int b3 = 0, int b4 = 0) => new Builder().Byte(0).Byte(b2).Byte(b3).Byte(b4).ToPdu(type);

        public static byte[] EncodeAssociate(DicomAssociation a, bool request, uint maxPdu)
        {
            var b = new Builder().UShort(1).UShort(0).AE(a.CalledAE).AE(a.CallingAE);
            for (var i = 0; i < 32; i++) b.Byte(0);
            b.Item(0x10, x => x.Ascii(ApplicationContext));
            foreach (var pc in a.PresentationContexts)
            {
                if (request)
                    b.Item(0x20, x =>
                    {
                        x.Byte(pc.ID).Byte(0).Byte(0).Byte(0).Item(0x30, y => y.Ascii(pc.AbstractSyntax.UID));
                        foreach (var ts in pc.GetTransferSyntaxes()) x.Item(0x40, y => y.Ascii(ts.UID.UID));
                    });
                else
                    b.Item(0x21, x => x.Byte(pc.ID).Byte(0).Byte((int)pc.Result).Byte(0)
                        .Item(0x40, y => y.Ascii((pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian).UID.UID)));
            }
            var roles = a.PresentationContexts
                .Where(pc => (pc.UserRole.HasValue || pc.ProviderRole.HasValue) && (request || pc.Result == DicomPresentationContextResult.Accept))
                .GroupBy(pc => pc.AbstractSyntax.UID).Select(g => g.First()).ToList();
            b.Item(0x50, x =>
            {
                x.Item(0x51, y => y.UInt(maxPdu)).Item(0x52, y => y.Ascii(ImplementationClassUID));
                foreach (var pc in roles)
                    x.Item(0x54, y => y.UShort(pc.AbstractSyntax.UID.Length).Ascii(pc.AbstractSyntax.UID)
                        .Byte(pc.UserRole == true ? 1 : 0).Byte(pc.ProviderRole == true ? 1 : 0));
                x.Item(0x55, y => y.Ascii(ImplementationVersion));
            });
            return b.ToPdu(request ? AssociateRQ : AssociateAC);
        }

        public static int UShort(byte[] b, int o) => (b[o] << 8) | b[o + 1];
        public static uint UInt(byte[] b, int o) => ((uint)UShort(b, o) << 16) | (uint)UShort(b, o + 2);
        private static string Text(byte[] b, int o, int n) => Encoding.ASCII.GetString(b, o, Math.Max(0, Math.Min(n, b.Length - o))).Trim(' ', '\0');

        private static IEnumerable<(int type, int offset, int length)> Items(byte[] b, int start, int end)
        {
            for (var o = start; o + 4 <= end;)
            {
                var len = UShort(b, o + 2);
                if (o + 4 + len > end) throw new DicomNetworkException("Truncated PDU item");
                yield return (b[o], o + 4, len);
                o += 4 + len;
            }
        }

        // Parses an A-ASSOCIATE-RQ into a new association; for an A-ASSOCIATE-AC the results are applied to the proposal.
        public static DicomAssociation DecodeAssociate(byte[] b, DicomAssociation proposal = null)
        {
            if (b.Length < 68) throw new DicomNetworkException("Truncated A-ASSOCIATE PDU");
            var a = proposal ?? new DicomAssociation { CalledAE = Text(b, 4, 16), CallingAE = Text(b, 20, 16) };
            var roles = new Dictionary<string, (bool scu, bool scp)>();
            foreach (var (type, o, len) in Items(b, 68, b.Length))
            {
                if (type == 0x20 || type == 0x21)
                {
                    string abs = null;
                    var syntaxes = new List<DicomTransferSyntax>();
                    foreach (var (st, so, sl) in Items(b, o + 4, o + len))
                    {
                        if (st == 0x30) abs = Text(b, so, sl);
                        else if (st == 0x40) syntaxes.Add(DicomTransferSyntax.Lookup(Text(b, so, sl)));
                    }
                    if (proposal == null)
                    {
                        var pc = new DicomPresentationContext(b[o], DicomUID.Parse(abs));
                        syntaxes.ForEach(pc.AddTransferSyntax);
                        a.PresentationContexts.Add(pc);
                    }
                    else if (a.PresentationContexts[b[o]] is DicomPresentationContext pc)
                    {
                        var result = (DicomPresentationContextResult)b[o + 2];
                        pc.SetResult(result, result == DicomPresentationContextResult.Accept ? syntaxes.FirstOrDefault() : null);
                    }
                }
                else if (type == 0x50)
                {
                    foreach (var (st, so, sl) in Items(b, o, o + len))
                    {
                        if (st == 0x51 && sl >= 4) a.MaximumPDULength = UInt(b, so);
                        else if (st == 0x54 && sl >= 4)
                        {
                            var ul = UShort(b, so);
                            if (so + 2 + ul + 2 <= so + sl) roles[Text(b, so + 2, ul)] = (b[so + 2 + ul] == 1, b[so + 3 + ul] == 1);
                        }
                    }
                }
            }
            foreach (var pc in a.PresentationContexts)
            {
                if (roles.TryGetValue(pc.AbstractSyntax.UID, out var r)) { pc.UserRole = r.scu; pc.ProviderRole = r.scp; }
                else if (proposal != null && (pc.UserRole.HasValue || pc.ProviderRole.HasValue)) { pc.UserRole = true; pc.ProviderRole = false; }
            }
            return a;
        }
    }
}
