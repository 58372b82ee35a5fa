/*
 * Holds at most one main DICOM server and one worklist server for the process, starting or
 * replacing each on request, and can drop connections that never form an association.
 */
using System.Runtime;
using FellowOakDicom.Network;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using static FellowOakDicom.Network.DicomServerFactory;
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Server
{
    public static class ServerHelper
    {

        public static IDicomServer DicomServer { get; private set; }
        public static IDicomServer DicomWorklistServer { get; private set; }

        /// <summary>
        /// Calling again with the same port while the server is listening does nothing; a different
        /// port or a stopped server disposes the old instance before a new one is created, so this
        /// property never holds two servers.
        /// </summary>
        public static void StartDicomServer(int port, ILogger logger)
        {
            if (DicomServer != null)
            {
                if(DicomServer.Port == port && DicomServer.IsListening)
                {
                    return; // Server already started
                }
                else // kill old server
                {
                    DicomServer.Dispose();
                }
            }

            DicomServer = Create<DicomMainService>(port, null, null, logger);

        }

        public static void StartDicomWorklistServer(int port, ILogger logger, DicomWorklistService.DicomWorklistServerCallbacks callbacks = null)
        {
            if (DicomWorklistServer != null)
            {
                if (DicomWorklistServer.Port == port && DicomWorklistServer.IsListening)
                {
                    return; // Server already started
                }
                else // kill old server
                {
                    DicomWorklistServer.Dispose();
                }
            }
            
            // The callbacks object goes in as the server's user state, which each
            // DicomWorklistService reads when it accepts an association.
            DicomWorklistServer = Create<DicomWorklistService>(port, null, null, logger, callbacks);
        }

        /// <summary>
        /// A peer that connects and proposes no association within this time is disconnected.
        /// </summary>
        private static readonly TimeSpan AssociationTimeout = TimeSpan.FromSeconds(30);

        public static void CloseIfNotAssociated(DicomService service, INetworkStream stream)
        {
            // Fire-and-forget timer: after the timeout the stream is disposed only if the service
            // still has no association; an accepted association leaves it open.
            _ = Task.Delay(AssociationTimeout).ContinueWith(_ =>
            {
                if (service.Association == null)
                    stream.Dispose();
            });
        }
    }
}
