using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using BobsMethods;

namespace VALRARIX
{
    public static partial class Shared
    {
        // Requests and replies are byte-mode pipe messages in the format of
        // BobsMethods.Misc.SendPipeMessage (a length, then UTF-8 text).

        private const string SERVICE_PIPE_NAME = "VALRARIXService_In";
        private const int PIPE_CONNECT_TIMEOUT = 5000;

        private static PipeSecurity _EverybodyPipeSecurity;
        private static PipeSecurity EverybodyPipeSecurity
        {
            get
            {
                if (_EverybodyPipeSecurity == null)
                {
                    var security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    _EverybodyPipeSecurity = security;
                }
                return _EverybodyPipeSecurity;
            }
        }

        /// <summary>
        /// One server end of a two-way byte-mode pipe that every account may connect to (under
        /// Mono, with its default access). Wait for a client with WaitForConnection or
        /// BeginWaitForConnection.
        /// </summary>
        public static NamedPipeServerStream CreateNewInOutServerStream(string pipeName)
        {
            if (IsMono)
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, EverybodyPipeSecurity);
        }

        /// <summary>
        /// Mono's pipes are Unix sockets without Windows security; its constructor with a
        /// PipeSecurity throws (after taking the name).
        /// </summary>
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Reads one request from a connected pipe, bufferSize bytes at a time.
        /// </summary>
        public static string GetMessageFromPipe(PipeStream pipe, int bufferSize) => pipe.GetPipeReply(bufferSize);

        /// <summary>
        /// Connects to the pipe's server and sends the message; read the answer with GetPipeReply.
        /// Throws TimeoutException when no server answers.
        /// </summary>
        public static NamedPipeClientStream SendPipeRequest(string pipeName, string message)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            try
            {
                pipe.Connect(PIPE_CONNECT_TIMEOUT);
                Misc.SendPipeMessage(pipe, message, false);
                return pipe;
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sends a command line to the VALRARIX service (014) and returns its reply (null when it
        /// has nothing to say).
        /// </summary>
        public static string SendServiceRequest(string args)
        {
            using (NamedPipeClientStream pipe = SendPipeRequest(SERVICE_PIPE_NAME, args))
                return pipe.GetPipeReply();
        }
    }
}
