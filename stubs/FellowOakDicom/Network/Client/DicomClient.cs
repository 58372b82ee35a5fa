// Stand-in for the DICOM library (namespace FellowOakDicom.Network.Client): the client that sends
// requests to a peer, over TLS when asked (PS3.7, PS3.8, PS3.15), written from the program's callers
// and the standard.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom.Network.Client
{
    public enum DicomClientCancellationMode { ImmediatelyReleaseAssociation, ImmediatelyAbortAssociation }

    public delegate Task<DicomCStoreResponse> DicomClientCStoreRequestHandler(DicomCStoreRequest request);

    public interface IDicomClient
    {
        List<DicomPresentationContext> AdditionalPresentationContexts { get; set; }
        DicomClientCStoreRequestHandler OnCStoreRequest { get; set; }
        void NegotiateAsyncOps(int invoked = 0, int performed = 1);
        Task AddRequestAsync(DicomRequest request);
        Task SendAsync(CancellationToken cancellationToken = default,
            DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyReleaseAssociation);
    }

    public static class DicomClientFactory
    {
        public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe) =>
            new DicomClient(host, port, useTls, callingAe, calledAe);
    }

    internal sealed class DicomClient : IDicomClient
    {
        /// <summary>
        /// Both timeouts are fixed in this stub, where the library lets callers set its connection
        /// and request timeouts through its options.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        // Requests added since the last SendAsync. Each SendAsync takes them as one batch, sent on one
        // association; the batches go out one after the other.
        private readonly List<DicomRequest> _requests = new List<DicomRequest>();
        private readonly Queue<Batch> _batches = new Queue<Batch>();
        private Batch _latest;
        private bool _sending;

        private sealed class Batch
        {
            public Batch(List<DicomRequest> requests, CancellationToken token, DicomClientCancellationMode mode)
            {
                Requests = requests; Token = token; Mode = mode;
            }

            public List<DicomRequest> Requests { get; }
            public CancellationToken Token { get; }
            public DicomClientCancellationMode Mode { get; }
            public TaskCompletionSource<bool> Done { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public DicomClient(string host, int port, bool useTls, string callingAe, string calledAe)
        {
            Host = host; Port = port; UseTls = useTls; CallingAe = callingAe; CalledAe = calledAe;
        }

        public string Host { get; }
        public int Port { get; }
        public bool UseTls { get; }
        public string CallingAe { get; }
        public string CalledAe { get; }
        public ILogger Logger { get; set; } = NullLogger.Instance;
        public List<DicomPresentationContext> AdditionalPresentationContexts { get; set; } = new List<DicomPresentationContext>();
        public DicomClientCStoreRequestHandler OnCStoreRequest { get; set; }

        /// <summary>
        /// Both arguments are ignored, so no asynchronous operations window is negotiated.
        /// SendBatchAsync always sends one request and waits for its response before sending the
        /// next. The library instead proposes the given invoked and performed counts in the
        /// association request.
        /// </summary>
        public void NegotiateAsyncOps(int invoked = 0, int performed = 1) { }

        public Task AddRequestAsync(DicomRequest request)
        {
            lock (_requests) _requests.Add(request);
            return Task.CompletedTask;
        }

        // Completes when the requests added before the call have had their responses. While another
        // send runs, they are sent on a new association right after it; requests that an earlier
        // call already took are waited for with that call's batch.
        public async Task SendAsync(CancellationToken cancellationToken = default,
            DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyReleaseAssociation)
        {
            Batch batch;
            var start = false;
            lock (_requests)
            {
                if (_requests.Count > 0)
                {
                    batch = _latest = new Batch(_requests.ToList(), cancellationToken, cancellationMode);
                    _requests.Clear();
                    _batches.Enqueue(batch);
                    start = !_sending;
                    _sending = true;
                }
                else batch = _latest;
            }
            if (start) _ = Task.Run(SendBatchesAsync);
            if (batch != null) await batch.Done.Task;
        }

        private async Task SendBatchesAsync()
        {
            while (true)
            {
                Batch batch;
                lock (_requests)
                {
                    if (_batches.Count == 0) { _sending = false; return; }
                    batch = _batches.Dequeue();
                }
                try
                {
                    await SendBatchAsync(batch.Requests, batch.Token, batch.Mode);
                    batch.Done.TrySetResult(true);
                }
                catch (Exception e) { batch.Done.TrySetException(e); }
                lock (_requests) if (_latest == batch) _latest = null;
            }
        }

        private async Task SendBatchAsync(List<DicomRequest> batch, CancellationToken ct, DicomClientCancellationMode mode)
        {
            ct.ThrowIfCancellationRequested();
            var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(Host, Port);
            if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout, ct)) != connect)
            {
                tcp.Close();
                ct.ThrowIfCancellationRequested();
                throw new DicomNetworkException($"Connection to {Host}:{Port} timed out");
            }
            TcpNetworkStream network;
            try
            {
                await connect;
                network = new TcpNetworkStream(tcp, UseTls ? await AuthenticateAsync(tcp, ct) : null);
            }
            catch { tcp.Close(); throw; }

            var service = new ClientService(network, this) { Association = BuildAssociation(batch) };
            var run = service.RunAsync();
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = ct.Register(() => cancelled.TrySetResult(true));
            try
            {
                await service.SendAssociationRequestAsync();
                await WaitAsync(service, service.Associated.Task, cancelled.Task, batch);
                if (!service.Associated.Task.Result) throw new DicomNetworkException("Connection closed before the association was accepted");
                foreach (var request in batch)
                {
                    var pc = FindContext(service.Association, request);
                    if (pc == null)
                    {
                        Logger.LogWarning("No accepted presentation context for {0}", request);
                        Post(request, request.Respond(DicomStatus.SOPClassNotSupported));
                        continue;
                    }
                    request.PresentationContextId = pc.ID;
                    var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    service.Outstanding[request.MessageID] = (request, done);
                    await service.SendMessageAsync(request);
                    await WaitAsync(service, done.Task, cancelled.Task, new[] { request });
                    if (!done.Task.Result) throw new DicomNetworkException($"Association closed before the response to {request}");
                }
                await ReleaseAsync(service);
            }
            catch (OperationCanceledException) when (cancelled.Task.IsCompleted)
            {
                if (mode == DicomClientCancellationMode.ImmediatelyAbortAssociation) await service.SendAbortAsync();
                else await ReleaseAsync(service);
                throw new OperationCanceledException(ct);
            }
            finally
            {
                service.Close();
                await run;
            }
        }

        // TLS over the open connection; the peer's certificate must be valid for Host and come from a
        // trusted authority. A peer that does not speak TLS fails the handshake.
        private async Task<Stream> AuthenticateAsync(TcpClient tcp, CancellationToken ct)
        {
            var ssl = new SslStream(tcp.GetStream(), false);
            var handshake = ssl.AuthenticateAsClientAsync(Host);
            if (await Task.WhenAny(handshake, Task.Delay(ConnectTimeout, ct)) != handshake)
            {
                _ = handshake.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                ssl.Dispose();
                ct.ThrowIfCancellationRequested();
                throw new DicomNetworkException($"TLS handshake with {Host}:{Port} timed out");
            }
            try { await handshake; }
            catch (Exception e) when (e is AuthenticationException || e is IOException)
            {
                ssl.Dispose();
                throw new DicomNetworkException($"TLS handshake with {Host}:{Port} failed: {e.Message}");
            }
            return ssl;
        }

        private static async Task ReleaseAsync(ClientService service)
        {
            await service.TrySendAsync(Pdu.Simple(Pdu.ReleaseRQ));
            await Task.WhenAny(service.Released.Task, service.Closed.Task, Task.Delay(5000));
        }

        private static void Post(DicomRequest request, DicomResponse response)
        {
            try { request.PostResponse(response); } catch { }
        }

        private async Task WaitAsync(ClientService service, Task task, Task cancelled, IEnumerable<DicomRequest> requests)
        {
            var started = DateTime.UtcNow;
            while (true)
            {
                await Task.WhenAny(task, cancelled, service.Closed.Task, Task.Delay(1000));
                if (task.IsCompleted) { await task; return; }
                if (cancelled.IsCompleted) throw new OperationCanceledException();
                if (service.Closed.Task.IsCompleted)
                    throw new DicomNetworkException("Connection closed: " + (service.Closed.Task.Result?.Message ?? "by the peer"));
                var last = service.LastReceived > started ? service.LastReceived : started;
                if (DateTime.UtcNow - last > RequestTimeout)
                {
                    foreach (var rq in requests)
                        try { rq.OnTimeout?.Invoke(this, new DicomRequest.OnTimeoutEventArgs(RequestTimeout)); } catch { }
                    await service.SendAbortAsync();
                    throw new DicomNetworkException($"No answer from {Host}:{Port} within {RequestTimeout.TotalSeconds} s");
                }
            }
        }

        private DicomAssociation BuildAssociation(List<DicomRequest> batch)
        {
            var association = new DicomAssociation(CallingAe, CalledAe);
            var seen = new HashSet<string>();
            void Add(DicomPresentationContext pc)
            {
                var key = pc.AbstractSyntax.UID + "|" + pc.UserRole + pc.ProviderRole + "|" + string.Join("\\", pc.GetTransferSyntaxes().Select(t => t.UID.UID));
                if (association.PresentationContexts.Count >= 128 || !seen.Add(key)) return;
                association.PresentationContexts.Add(pc.Proposal((byte)(association.PresentationContexts.Count * 2 + 1)));
            }
            var plain = new[] { DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian };
            foreach (var request in batch)
            {
                var pc = new DicomPresentationContext(0, request.SOPClassUID);
                var fileSyntax = (request as DicomCStoreRequest)?.TransferSyntax;
                if (fileSyntax != null && !plain.Contains(fileSyntax))
                {
                    var own = new DicomPresentationContext(0, request.SOPClassUID);
                    own.AddTransferSyntax(fileSyntax);
                    Add(own);
                }
                else if (fileSyntax != null) pc.AddTransferSyntax(fileSyntax);
                foreach (var ts in plain) pc.AddTransferSyntax(ts);
                Add(pc);
            }
            foreach (var pc in AdditionalPresentationContexts ?? new List<DicomPresentationContext>()) Add(pc);
            return association;
        }

        private static DicomPresentationContext FindContext(DicomAssociation association, DicomRequest request)
        {
            var fileSyntax = (request as DicomCStoreRequest)?.TransferSyntax;
            var pc = association.PresentationContexts
                .Where(p => p.AbstractSyntax == request.SOPClassUID && p.Result == DicomPresentationContextResult.Accept)
                .OrderBy(p => p.UserRole == false ? 1 : 0)
                .ThenBy(p => p.AcceptedTransferSyntax == fileSyntax ? 0 : 1)
                .FirstOrDefault();
            if (pc != null && fileSyntax != null && fileSyntax.IsEncapsulated && pc.AcceptedTransferSyntax != fileSyntax) return null;
            return pc;
        }
    }

    internal sealed class ClientService : DicomService, IDicomServiceProvider, IDicomCStoreProvider
    {
        private readonly DicomClient _client;

        public ClientService(INetworkStream stream, DicomClient client) : base(stream, null, client.Logger, null) { _client = client; }

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association) =>
            SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.NoReasonGiven);

        public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();
        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }
        public void OnConnectionClosed(Exception exception) { }

        public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
        {
            var handler = _client.OnCStoreRequest;
            return handler == null ? new DicomCStoreResponse(request, DicomStatus.ProcessingFailure)
                : await handler(request) ?? new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }

        public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
        {
            Logger.LogWarning("C-STORE sub-operation failed ({0}): {1}", tempFileName, e.Message);
            return Task.CompletedTask;
        }
    }
}
