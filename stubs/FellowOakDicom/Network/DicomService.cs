// Stand-in for the network half of the DICOM library: DICOM upper layer (PS3.8) and DIMSE (PS3.7),
// written from the program's callers and the standard.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FellowOakDicom.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom.Network
{
    public interface IDicomServiceProvider
    {
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);
        Task OnReceiveAssociationReleaseRequestAsync();
    }

    public interface IDicomCStoreProvider
    {
        Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);
        Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
    }

    public interface IDicomCEchoProvider { Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request); }
    public interface IDicomCFindProvider { IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request); }
    public interface IDicomCGetProvider { IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request); }
    public interface IDicomCMoveProvider { IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request); }

    public interface IDicomNServiceProvider
    {
        Task<DicomNActionResponse> OnNActionRequestAsync(DicomNActionRequest request);
        Task<DicomNCreateResponse> OnNCreateRequestAsync(DicomNCreateRequest request);
        Task<DicomNDeleteResponse> OnNDeleteRequestAsync(DicomNDeleteRequest request);
        Task<DicomNEventReportResponse> OnNEventReportRequestAsync(DicomNEventReportRequest request);
        Task<DicomNGetResponse> OnNGetRequestAsync(DicomNGetRequest request);
        Task<DicomNSetResponse> OnNSetRequestAsync(DicomNSetRequest request);
    }

    /// <summary>
    /// Only two options exist in this stub, whereas fo-dicom's DicomServiceOptions has many more.
    /// </summary>
    public sealed class DicomServiceOptions
    {
        /// <summary>
        /// LogDataPDUs is never read by this stub, so setting it changes nothing, unlike fo-dicom,
        /// which logs P-DATA PDUs when it is set.
        /// </summary>
        public bool LogDataPDUs { get; set; }
        public bool LogDimseDatasets { get; set; }
    }

    /// <summary>
    /// This stub holds nothing, and the service never reads it; in fo-dicom it carries services the
    /// DICOM service is built from, such as its logger factory and network manager.
    /// </summary>
    public class DicomServiceDependencies { }

    public interface INetworkStream : IDisposable
    {
        string RemoteHost { get; }
        int RemotePort { get; }
        bool IsConnected { get; }
        Stream AsStream();
    }

    internal sealed class TcpNetworkStream : INetworkStream
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private int _disposed;

        // stream: what runs over the connection (TLS), if not the connection's own stream.
        public TcpNetworkStream(TcpClient client, Stream stream = null)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = stream ?? client.GetStream();
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            RemoteHost = remote.Address.ToString(); RemotePort = remote.Port;
        }

        public string RemoteHost { get; }
        public int RemotePort { get; }
        public bool IsConnected => _disposed == 0 && _client.Connected;
        public Stream AsStream() => _stream;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _client.Client.Shutdown(SocketShutdown.Both); } catch { }
            try { _stream.Dispose(); } catch { }
            _client.Close();
        }
    }

    public abstract class DicomService
    {
        // The maximum PDU length this side announces in A-ASSOCIATE-RQ and -AC.
        private const uint MaxPduLength = 65536;

        private readonly INetworkStream _network;
        private readonly Stream _stream;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly object _queueLock = new object();
        private Task _queue = Task.CompletedTask;
        private volatile bool _closing;

        private MemoryStream _command;
        private DicomMessage _message;
        private MemoryStream _data;
        private Exception _storeError;
        private string _tempFileName;

        protected IFileReference _dimseStreamFile;
        protected Stream _dimseStream;

        internal readonly ConcurrentDictionary<ushort, (DicomRequest request, TaskCompletionSource<bool> done)> Outstanding =
            new ConcurrentDictionary<ushort, (DicomRequest, TaskCompletionSource<bool>)>();
        internal readonly TaskCompletionSource<bool> Associated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource<bool> Released = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource<Exception> Closed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal DateTime LastReceived = DateTime.UtcNow;

        /// <summary>
        /// fallbackEncoding and dependencies are ignored here; fo-dicom keeps fallbackEncoding to
        /// decode text in received datasets that name no Specific Character Set.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, ILogger log, DicomServiceDependencies dependencies)
        {
            _network = stream;
            _stream = stream.AsStream();
            Logger = log ?? NullLogger.Instance;
        }

        public DicomServiceOptions Options { get; } = new DicomServiceOptions();
        public ILogger Logger { get; set; }
        public object UserState { get; set; }
        public DicomAssociation Association { get; internal set; }
        public bool IsConnected => !_closing && _network.IsConnected;

        internal uint PeerMaxPdu => Association?.MaximumPDULength ?? 0;

        internal async Task RunAsync()
        {
            Exception error = null;
            try
            {
                var header = new byte[6];
                while (await ReadExactAsync(header, true))
                {
                    var length = Pdu.UInt(header, 2);
                    if (length > 64 * 1024 * 1024) throw new DicomNetworkException($"PDU length {length} too large");
                    var body = new byte[length];
                    if (!await ReadExactAsync(body, false)) throw new EndOfStreamException("Connection closed inside a PDU");
                    LastReceived = DateTime.UtcNow;
                    if (!await HandlePduAsync(header[0], body)) break;
                }
            }
            catch (Exception e)
            {
                if (!_closing)
                {
                    error = e;
                    Logger.LogWarning("DICOM connection error: {0}", e.Message);
                    if (!(e is IOException || e is SocketException || e is ObjectDisposedException))
                        await TrySendAsync(Pdu.Simple(Pdu.Abort, 0, (int)DicomAbortSource.ServiceProvider, (int)DicomAbortReason.NotSpecified));
                }
            }
            Close();
            CloseDimseStream();
            foreach (var o in Outstanding.Values) o.done.TrySetResult(false);
            Associated.TrySetResult(false);
            Released.TrySetResult(false);
            Closed.TrySetResult(error);
            if (this is IDicomServiceProvider p)
            {
                try { p.OnConnectionClosed(error); } catch (Exception e) { Logger.LogWarning("OnConnectionClosed: {0}", e.Message); }
            }
        }

        private async Task<bool> ReadExactAsync(byte[] buffer, bool allowEnd)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = await _stream.ReadAsync(buffer, read, buffer.Length - read).ConfigureAwait(false);
                if (n <= 0)
                {
                    if (read == 0 && allowEnd) return false;
                    throw new EndOfStreamException("Connection closed inside a PDU");
                }
                read += n;
            }
            return true;
        }

        private async Task<bool> HandlePduAsync(byte type, byte[] body)
        {
            switch (type)
            {
                case Pdu.AssociateRQ:
                    var a = Pdu.DecodeAssociate(body);
                    a.RemoteHost = _network.RemoteHost; a.RemotePort = _network.RemotePort;
                    Association = a;
                    Logger.LogDebug("Association request: {0} -> {1} from {2}, {3} presentation contexts", a.CallingAE, a.CalledAE, a.RemoteHost, a.PresentationContexts.Count);
                    if (this is IDicomServiceProvider provider) await provider.OnReceiveAssociationRequestAsync(a);
                    else await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.NoReasonGiven);
                    return true;
                case Pdu.AssociateAC:
                    Pdu.DecodeAssociate(body, Association);
                    Logger.LogDebug("Association accepted by {0}", Association.CalledAE);
                    Associated.TrySetResult(true);
                    return true;
                case Pdu.AssociateRJ:
                    Associated.TrySetException(new DicomAssociationRejectedException((DicomRejectResult)body[1], (DicomRejectSource)body[2], (DicomRejectReason)body[3]));
                    return false;
                case Pdu.PData:
                    await HandlePDataAsync(body);
                    return true;
                case Pdu.ReleaseRQ:
                    await WaitQueueAsync();
                    if (this is IDicomServiceProvider rp) await rp.OnReceiveAssociationReleaseRequestAsync();
                    else await SendAssociationReleaseResponseAsync();
                    return true;
                case Pdu.ReleaseRP:
                    Released.TrySetResult(true);
                    return false;
                case Pdu.Abort:
                    var source = (DicomAbortSource)body[2];
                    var reason = (DicomAbortReason)body[3];
                    Logger.LogDebug("Association aborted: {0} {1}", source, reason);
                    Associated.TrySetException(new DicomAssociationAbortedException(source, reason));
                    if (this is IDicomServiceProvider ap) ap.OnReceiveAbort(source, reason);
                    return false;
                default:
                    await TrySendAsync(Pdu.Simple(Pdu.Abort, 0, (int)DicomAbortSource.ServiceProvider, (int)DicomAbortReason.UnrecognizedPDU));
                    return false;
            }
        }

        private DicomTransferSyntax SyntaxOf(byte pcid) =>
            Association?.PresentationContexts[pcid]?.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;

        private async Task HandlePDataAsync(byte[] b)
        {
            for (var o = 0; o + 6 <= b.Length;)
            {
                var length = (int)Pdu.UInt(b, o);
                if (length < 2 || o + 4 + length > b.Length) throw new DicomNetworkException("Invalid PDV item length");
                var pcid = b[o + 4];
                var control = b[o + 5];
                int start = o + 6, count = length - 2;
                o += 4 + length;
                var last = (control & 2) != 0;
                if ((control & 1) != 0)
                {
                    (_command ??= new MemoryStream()).Write(b, start, count);
                    if (last)
                    {
                        var command = DicomCodec.Decode(_command.ToArray(), DicomTransferSyntax.ImplicitVRLittleEndian);
                        _command = null;
                        await OnCommandAsync(pcid, command);
                    }
                    continue;
                }
                if (_message == null) throw new DicomNetworkException("Dataset fragment without a command");
                if (_data != null) _data.Write(b, start, count);
                else if (_dimseStream != null && _storeError == null)
                {
                    try { await _dimseStream.WriteAsync(b, start, count); }
                    catch (Exception e) { _storeError = e; }
                }
                if (last) await OnDatasetCompleteAsync();
            }
        }

        private async Task OnCommandAsync(byte pcid, DicomDataset command)
        {
            var type = (DicomCommandField)command.GetSingleValueOrDefault<ushort>(DicomTag.CommandField, 0);
            var hasData = command.GetSingleValueOrDefault<ushort>(DicomTag.CommandDataSetType, 0x0101) != 0x0101;
            DicomMessage message;
            if (((ushort)type & 0x8000) != 0)
            {
                var id = command.GetSingleValueOrDefault<ushort>(DicomTag.MessageIDBeingRespondedTo, 0);
                message = Outstanding.TryGetValue(id, out var o) ? o.request.CreateResponse(command) : new DicomUnknownResponse(command);
            }
            else if (type == DicomCommandField.CCancelRequest) return;
            else message = DicomMessageFactory.CreateRequest(type, command)
                ?? throw new DicomNetworkException($"Unsupported DIMSE command field 0x{(ushort)type:X4}");
            message.PresentationContextId = pcid;
            if (!hasData)
            {
                await DispatchAsync(message);
                return;
            }
            _message = message;
            if (message is DicomCStoreRequest store)
            {
                var file = new DicomFile();
                file.FileMetaInfo.MediaStorageSOPClassUID = store.SOPClassUID;
                file.FileMetaInfo.MediaStorageSOPInstanceUID = store.SOPInstanceUID;
                file.FileMetaInfo.TransferSyntax = SyntaxOf(pcid);
                _storeError = null; _tempFileName = null; _dimseStreamFile = null; _dimseStream = null;
                try { CreateCStoreReceiveStream(file); }
                catch (Exception e) { _storeError = e; CloseDimseStream(); }
                store.TempFileName = _tempFileName;
            }
            else _data = new MemoryStream();
        }

        private async Task OnDatasetCompleteAsync()
        {
            var message = _message;
            _message = null;
            if (_data != null)
            {
                message.Dataset = DicomCodec.Decode(_data.ToArray(), SyntaxOf(message.PresentationContextId));
                _data = null;
            }
            else if (message is DicomCStoreRequest store)
            {
                var fileName = _dimseStreamFile?.Name;
                if (_storeError == null)
                {
                    try
                    {
                        store.File = GetCStoreDicomFile();
                        store.Dataset = store.File.Dataset;
                    }
                    catch (Exception e) { _storeError = e; }
                }
                CloseDimseStream();
                if (_storeError != null)
                {
                    var error = _storeError;
                    _storeError = null;
                    Logger.LogWarning("C-STORE receive failed: {0}", error.Message);
                    Enqueue(async () =>
                    {
                        if (this is IDicomCStoreProvider sp) await sp.OnCStoreRequestExceptionAsync(fileName, error);
                        await SendMessageAsync(store.Respond(DicomStatus.ProcessingFailure));
                    });
                    return;
                }
            }
            await DispatchAsync(message);
        }

        private void CloseDimseStream()
        {
            try { _dimseStream?.Dispose(); } catch { }
            _dimseStream = null;
        }

        private Task DispatchAsync(DicomMessage message)
        {
            if (Options.LogDimseDatasets && message.Dataset != null) Logger.LogDebug("{0} dataset received", message);
            if (message is DicomResponse response)
            {
                var id = response.Command.GetSingleValueOrDefault<ushort>(DicomTag.MessageIDBeingRespondedTo, 0);
                if (!Outstanding.TryGetValue(id, out var o))
                {
                    Logger.LogWarning("Unexpected response {0}", response);
                    return Task.CompletedTask;
                }
                try { o.request.PostResponse(response); }
                catch (Exception e) { Logger.LogWarning("Response handler failed: {0}", e.Message); }
                if (response.Status.State != DicomState.Pending && Outstanding.TryRemove(id, out _)) o.done.TrySetResult(true);
                return Task.CompletedTask;
            }
            Enqueue(() => HandleRequestAsync((DicomRequest)message));
            return Task.CompletedTask;
        }

        private void Enqueue(Func<Task> work)
        {
            lock (_queueLock)
            {
                _queue = _queue.ContinueWith(async _ =>
                {
                    try { await work(); }
                    catch (Exception e) { Logger.LogWarning("DIMSE processing failed: {0}", e.Message); }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        private Task WaitQueueAsync() { lock (_queueLock) return _queue; }

        private async Task HandleRequestAsync(DicomRequest request)
        {
            Logger.LogDebug("Received {0}", request);
            try
            {
                switch (request)
                {
                    case DicomCEchoRequest rq when this is IDicomCEchoProvider p:
                        await SendMessageAsync(await p.OnCEchoRequestAsync(rq));
                        break;
                    case DicomCStoreRequest rq when this is IDicomCStoreProvider p:
                        await SendMessageAsync(await p.OnCStoreRequestAsync(rq));
                        break;
                    case DicomCFindRequest rq when this is IDicomCFindProvider p:
                        await foreach (var r in p.OnCFindRequestAsync(rq)) await SendMessageAsync(r);
                        break;
                    case DicomCGetRequest rq when this is IDicomCGetProvider p:
                        await foreach (var r in p.OnCGetRequestAsync(rq)) await SendMessageAsync(r);
                        break;
                    case DicomCMoveRequest rq when this is IDicomCMoveProvider p:
                        await foreach (var r in p.OnCMoveRequestAsync(rq)) await SendMessageAsync(r);
                        break;
                    case DicomNCreateRequest rq when this is IDicomNServiceProvider p:
                        await SendMessageAsync(await p.OnNCreateRequestAsync(rq));
                        break;
                    case DicomNSetRequest rq when this is IDicomNServiceProvider p:
                        await SendMessageAsync(await p.OnNSetRequestAsync(rq));
                        break;
                    case DicomNDeleteRequest rq when this is IDicomNServiceProvider p:
                        await SendMessageAsync(await p.OnNDeleteRequestAsync(rq));
                        break;
                    case DicomNEventReportRequest rq when this is IDicomNServiceProvider p:
                        await SendMessageAsync(await p.OnNEventReportRequestAsync(rq));
                        break;
                    case DicomNGetRequest rq when this is IDicomNServiceProvider p:
                        await SendMessageAsync(await p.OnNGetRequestAsync(rq));
                        break;
                    case DicomNActionRequest rq when this is IDicomNServiceProvider p:
                        await SendMessageAsync(await p.OnNActionRequestAsync(rq));
                        break;
                    default:
                        await SendMessageAsync(request.Respond(DicomStatus.UnrecognizedOperation));
                        break;
                }
            }
            catch (Exception e) when (IsConnected)
            {
                Logger.LogWarning("Processing {0} failed: {1}", request, e.Message);
                await SendMessageAsync(request.Respond(DicomStatus.ProcessingFailure));
            }
            finally
            {
                if (request is DicomCStoreRequest s && s.TempFileName != null && s.File?.File?.Name == s.TempFileName && File.Exists(s.TempFileName))
                    try { File.Delete(s.TempFileName); } catch { }
            }
        }

        protected virtual void CreateCStoreReceiveStream(DicomFile file)
        {
            _tempFileName = Path.Combine(Path.GetTempPath(), "dicom-" + Guid.NewGuid().ToString("N") + ".dcm");
            _dimseStreamFile = new FileReference(_tempFileName);
            _dimseStream = _dimseStreamFile.OpenWrite();
            file.Save(_dimseStream);
        }

        protected virtual DicomFile GetCStoreDicomFile()
        {
            CloseDimseStream();
            return DicomFile.Open(_dimseStreamFile.Name);
        }

        internal async Task SendMessageAsync(DicomMessage message)
        {
            if (message == null) return;
            var pcid = message.PresentationContextId;
            byte[] data = null;
            if (message.Dataset != null)
            {
                var syntax = SyntaxOf(pcid);
                data = message is DicomCStoreRequest store ? StoreData(store, syntax) : DicomCodec.Encode(message.Dataset, syntax);
            }
            message.Command.AddOrUpdate(DicomTag.CommandDataSetType, (ushort)(data == null ? 0x0101 : 0x0000));
            var command = DicomCodec.Encode(message.Command, DicomTransferSyntax.ImplicitVRLittleEndian);
            if (command.Length >= 12 && command[0] == 0 && command[1] == 0 && command[2] == 0 && command[3] == 0)
                BitConverter.GetBytes((uint)(command.Length - 12)).CopyTo(command, 8);
            else
                command = new byte[] { 0, 0, 0, 0, 4, 0, 0, 0 }.Concat(BitConverter.GetBytes((uint)command.Length)).Concat(command).ToArray();
            Logger.LogDebug("Sending {0}", message);
            await _writeLock.WaitAsync();
            try
            {
                await WriteFragmentsAsync(pcid, command, true);
                if (data != null) await WriteFragmentsAsync(pcid, data, false);
                await _stream.FlushAsync();
            }
            finally { _writeLock.Release(); }
        }

        private async Task WriteFragmentsAsync(byte pcid, byte[] data, bool isCommand)
        {
            var max = PeerMaxPdu == 0 || PeerMaxPdu > 1048576 ? 1048576 : Math.Max(PeerMaxPdu, 512u);
            var chunk = (int)max - 6;
            var offset = 0;
            do
            {
                var n = Math.Min(chunk, data.Length - offset);
                var last = offset + n >= data.Length;
                var pdu = new byte[12 + n];
                pdu[0] = Pdu.PData;
                WriteUInt(pdu, 2, (uint)(n + 6));
                WriteUInt(pdu, 6, (uint)(n + 2));
                pdu[10] = pcid;
                pdu[11] = (byte)((isCommand ? 1 : 0) | (last ? 2 : 0));
                Buffer.BlockCopy(data, offset, pdu, 12, n);
                await _stream.WriteAsync(pdu, 0, pdu.Length);
                offset += n;
            } while (offset < data.Length);
        }

        private static void WriteUInt(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        // The dataset bytes of a Part 10 file are sent unchanged when the negotiated syntax is the file's own.
        private static byte[] StoreData(DicomCStoreRequest store, DicomTransferSyntax syntax)
        {
            var path = store.File?.File?.Name;
            if (path != null && store.File.FileMetaInfo?.TransferSyntax == syntax && File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length >= 144 && Encoding.ASCII.GetString(bytes, 128, 4) == "DICM" && BitConverter.ToUInt32(bytes, 132) == 0x00000002
                    && bytes[136] == 'U' && bytes[137] == 'L')
                {
                    var offset = 144 + (long)BitConverter.ToUInt32(bytes, 140);
                    if (offset <= bytes.Length) return bytes.Skip((int)offset).ToArray();
                }
            }
            return DicomCodec.Encode(store.Dataset, syntax);
        }

        internal async Task SendPduAsync(byte[] pdu)
        {
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(pdu, 0, pdu.Length);
                await _stream.FlushAsync();
            }
            finally { _writeLock.Release(); }
        }

        internal async Task TrySendAsync(byte[] pdu)
        {
            try { await SendPduAsync(pdu); } catch { }
        }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            foreach (var pc in association.PresentationContexts)
                if (pc.Result == DicomPresentationContextResult.Proposed) pc.SetResult(DicomPresentationContextResult.RejectNoReason);
            Association = association;
            Logger.LogDebug("Association accepted: {0} of {1} presentation contexts", association.PresentationContexts.Count(pc => pc.Result == DicomPresentationContextResult.Accept), association.PresentationContexts.Count);
            return SendPduAsync(Pdu.EncodeAssociate(association, false, MaxPduLength));
        }

        protected async Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            Logger.LogDebug("Association rejected: {0} {1} {2}", result, source, reason);
            await SendPduAsync(Pdu.Simple(Pdu.AssociateRJ, (int)result, (int)source, (int)reason));
            CloseLater();
        }

        protected async Task SendAssociationReleaseResponseAsync()
        {
            await SendPduAsync(Pdu.Simple(Pdu.ReleaseRP));
            CloseLater();
        }

        internal Task SendAssociationRequestAsync() => SendPduAsync(Pdu.EncodeAssociate(Association, true, MaxPduLength));

        internal Task SendAbortAsync() => TrySendAsync(Pdu.Simple(Pdu.Abort, 0, (int)DicomAbortSource.ServiceUser, (int)DicomAbortReason.NotSpecified));

        private void CloseLater() => Task.Delay(2000).ContinueWith(_ => Close());

        internal void Close()
        {
            _closing = true;
            _network.Dispose();
        }
    }

    public interface IDicomServer : IDisposable
    {
        string IPAddress { get; }
        int Port { get; }
        bool IsListening { get; }
        Exception Exception { get; }
    }

    internal sealed class DicomServer<T> : IDicomServer where T : DicomService
    {
        private readonly TcpListener _listener;
        private readonly Encoding _encoding;
        private readonly ILogger _logger;
        private readonly object _userState;
        private volatile bool _disposed;

        public DicomServer(int port, Encoding encoding, ILogger logger, object userState)
        {
            Port = port; _encoding = encoding; _logger = logger ?? NullLogger.Instance; _userState = userState;
            try
            {
                _listener = new TcpListener(System.Net.IPAddress.Any, port);
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                IsListening = true;
                _ = Task.Run(AcceptLoopAsync);
            }
            catch (Exception e)
            {
                Exception = e;
                _logger.LogError("DICOM server on port {0} failed to start: {1}", port, e.Message);
            }
        }

        public string IPAddress => System.Net.IPAddress.Any.ToString();
        public int Port { get; }
        public bool IsListening { get; private set; }
        public Exception Exception { get; private set; }

        private async Task AcceptLoopAsync()
        {
            try
            {
                while (!_disposed)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => ServeAsync(client));
                }
            }
            catch (Exception e)
            {
                if (!_disposed) { Exception = e; _logger.LogError("DICOM server stopped: {0}", e.Message); }
            }
            IsListening = false;
        }

        private async Task ServeAsync(TcpClient client)
        {
            INetworkStream stream = null;
            try
            {
                stream = new TcpNetworkStream(client);
                var ctor = typeof(T).GetConstructor(new[] { typeof(INetworkStream), typeof(Encoding), typeof(ILogger), typeof(DicomServiceDependencies) })
                    ?? throw new MissingMethodException(typeof(T).Name + " needs a (INetworkStream, Encoding, ILogger, DicomServiceDependencies) constructor");
                DicomService service;
                try { service = (DicomService)ctor.Invoke(new object[] { stream, _encoding, _logger, new DicomServiceDependencies() }); }
                catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
                service.UserState = _userState;
                await service.RunAsync();
            }
            catch (Exception e)
            {
                _logger.LogError("DICOM connection failed: {0}", e.Message);
                if (stream != null) stream.Dispose(); else client.Close();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            IsListening = false;
            try { _listener?.Stop(); } catch { }
        }
    }

    public static class DicomServerFactory
    {
        /// <summary>
        /// tlsAcceptor is ignored, so every connection stays plain TCP, whereas fo-dicom runs each
        /// accepted connection over TLS when an acceptor is given.
        /// </summary>
        public static IDicomServer Create<T>(int port, object tlsAcceptor = null, Encoding fallbackEncoding = null, ILogger logger = null, object userState = null)
            where T : DicomService, IDicomServiceProvider
            => new DicomServer<T>(port, fallbackEncoding, logger, userState);
    }
}
