using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;

namespace BobsMethods
{
    // A setup that runs where it cannot show a window (elevated, or started by the service) shows
    // its progress through a responder in the user's session: the setup's SetupServerPipe sends
    // every ISetup call over a byte-mode pipe (one Misc.SendPipeMessage per part: the call's name,
    // then its arguments), and the responder's SetupClientPipe replays it on a SetupForm and
    // answers the calls that wait for the user. The responder first sends its request.

    /// <summary>
    /// The setup's end: an ISetup whose calls are shown by the connected responder.
    /// </summary>
    public class SetupServerPipe : ISetup
    {
        private readonly SetupProgress Progress;
        private readonly PipeStream Pipe;
        private readonly bool OwnsPipe;

        /// <summary>
        /// What the responder asked for (arguments for the setup), or null.
        /// </summary>
        public string Request { get; }

        /// <param name="pipe">Connected to the responder.</param>
        /// <param name="ownsPipe">Dispose closes the pipe.</param>
        public SetupServerPipe(NamedPipeServerStream pipe, string logFile, bool ownsPipe)
        {
            Pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
            OwnsPipe = ownsPipe;
            Progress = new SetupProgress(logFile);
            Request = Pipe.GetPipeReply();
            Progress.Log("Responder connected; request: " + Misc.WriteStringOrNull(Request));
        }

        public IntPtr Handle => IntPtr.Zero;

        private void Send(params string[] parts)
        {
            foreach (string part in parts)
                Misc.SendPipeMessage(Pipe, part, false);
        }

        public void SetSteps(string[] steps)
        {
            Progress.SetSteps(steps);
            Send(new[] { "SetSteps", steps.Length.ToString() }.Concat(steps).ToArray());
        }

        public void UpdateStep(string text, bool? state = null)
        {
            Progress.Update(text, state);
            Send("UpdateStep", text, state?.ToString() ?? string.Empty);
        }

        public void FinishStep(string text, bool success)
        {
            Progress.Finish(text, success);
            Send("FinishStep", text, success.ToString());
        }

        public void AddNote(string format, params object[] args)
        {
            string note = string.Format(format, args);
            Progress.Log(note);
            Send("AddNote", note);
        }

        public void SetInclusions(string question, params SetupInclusion[] inclusions)
        {
            Progress.Log(question);
            Send("SetInclusions", question, inclusions.Length.ToString());
            foreach (SetupInclusion inclusion in inclusions)
                Send(inclusion.Name, inclusion.IsIncluded.ToString(), inclusion.CanChange.ToString());
            string answer = Pipe.GetPipeReply();
            for (int i = 0; i < inclusions.Length; i++)
                inclusions[i].IsIncluded = answer[i] == '1';
            Progress.Log(SetupProgress.Describe(inclusions));
        }

        public void ShowMessage(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Progress.Log(message);
            Send("ShowMessage", message);
            Pipe.GetPipeReply();
        }

        public Task ConcludeAsync()
        {
            Progress.Log("Concluded");
            Send("Conclude");
            return Task.Run(() => Pipe.GetPipeReply());
        }

        /// <summary>
        /// Tells the responder that the setup has ended.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Send("End");
            }
            catch (IOException) { } // the responder has gone
            if (OwnsPipe)
                Pipe.Dispose();
        }
    }

    /// <summary>
    /// The responder's end: connects to the setup's pipe and shows what it sends.
    /// </summary>
    public class SetupClientPipe : IDisposable
    {
        private readonly NamedPipeClientStream Pipe;

        /// <param name="request">Arguments for the setup; null for none.</param>
        /// <param name="timeoutMs">How long to wait for the setup's pipe; -1 without limit.</param>
        /// <exception cref="TimeoutException">The setup did not answer in time.</exception>
        public SetupClientPipe(string pipeName, string request, int timeoutMs)
        {
            Pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            try
            {
                Pipe.Connect(timeoutMs);
                Misc.SendPipeMessage(Pipe, request, false);
            }
            catch
            {
                Pipe.Dispose();
                throw;
            }
        }

        private string Read() => Pipe.GetPipeReply();

        /// <summary>
        /// Shows the setup's window and replays its calls until the setup ends; returns once the
        /// user has closed the window.
        /// </summary>
        public void Splash(string title, string logFile, Image image, Icon icon)
        {
            ISetup form = SetupForm.SplashAsync(title, logFile, image, icon);
            try
            {
                bool concluded = false;
                string call;
                try
                {
                    while ((call = Read()) != "End")
                    {
                        switch (call)
                        {
                            case "SetSteps":
                                form.SetSteps(Enumerable.Range(0, int.Parse(Read())).Select(i => Read()).ToArray());
                                break;
                            case "UpdateStep":
                                string text = Read(), state = Read();
                                form.UpdateStep(text, state.Length == 0 ? (bool?)null : bool.Parse(state));
                                break;
                            case "FinishStep":
                                form.FinishStep(Read(), bool.Parse(Read()));
                                break;
                            case "AddNote":
                                form.AddNote("{0}", Read());
                                break;
                            case "SetInclusions":
                                string question = Read();
                                SetupInclusion[] inclusions = Enumerable.Range(0, int.Parse(Read()))
                                    .Select(i => new SetupInclusion(Read(), bool.Parse(Read()), bool.Parse(Read()))).ToArray();
                                form.SetInclusions(question, inclusions);
                                Misc.SendPipeMessage(Pipe, new string(inclusions.Select(i => i.IsIncluded ? '1' : '0').ToArray()), false);
                                break;
                            case "ShowMessage":
                                form.ShowMessage("{0}", Read());
                                Misc.SendPipeMessage(Pipe, "OK", false);
                                break;
                            case "Conclude":
                                form.ConcludeAsync().Wait();
                                concluded = true;
                                Misc.SendPipeMessage(Pipe, "OK", false);
                                break;
                            default:
                                throw new InvalidDataException("Unknown setup call " + Misc.WriteStringOrNull(call));
                        }
                    }
                }
                catch (IOException)
                {
                    // The setup ended (or broke the pipe) without saying so.
                    form.AddNote("The setup stopped answering");
                }
                if (!concluded)
                {
                    form.AddNote("Setup ended");
                    form.ConcludeAsync().Wait();
                }
            }
            finally
            {
                form.Dispose();
            }
        }

        public void Dispose() => Pipe.Dispose();
    }
}
