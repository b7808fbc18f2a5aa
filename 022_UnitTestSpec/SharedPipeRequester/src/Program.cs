using System;
using System.IO.Pipes;
using BobsMethods;

namespace UnitTestSpec.SharedPipeRequester
{
    /// <summary>
    /// Sends args[1] to the pipe named args[0] as a client program does (Shared.SendPipeRequest)
    /// and prints the reply it reads back (GetPipeReply).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (NamedPipeClientStream pipe = VALRARIX.Shared.SendPipeRequest(args[0], args[1]))
                Console.Write(pipe.GetPipeReply() ?? "(null)");
            return 0;
        }
    }
}
