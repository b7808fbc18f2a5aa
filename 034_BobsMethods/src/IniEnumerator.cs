using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// Walks an ini file line by line: "[Header]" lines and "Setting=Value" lines (blank lines,
    /// ";" and "#" comments and other lines are passed over). The value of the setting last read
    /// can be changed; when a stream to write to is given, the file with the changes is written to
    /// it on Dispose. A value can also be taken as a group of comma-separated values, the form in
    /// which Qt settings files keep lists.
    /// </summary>
    public class IniEnumerator : IDisposable
    {
        private readonly List<string> Lines = new List<string>();
        private readonly Stream Output;
        private readonly Encoding Encoding;
        private readonly byte[] Preamble;
        private readonly string NewLine;
        private readonly bool EndsWithNewLine;
        private State Now = new State { Index = -1, SettingIndex = -1 };

        internal struct State
        {
            public int Index, SettingIndex;
            public string Header;
            public bool IsHeader, IsEOF, HeaderPending;
        }

        /// <summary>
        /// A place in the file to go Back to.
        /// </summary>
        public sealed class Position
        {
            internal State State;
        }

        /// <param name="read">The ini file, read whole here.</param>
        /// <param name="write">Receives the file, with any changed values, on Dispose; null to only read.</param>
        public IniEnumerator(Stream read, Stream write)
        {
            byte[] bytes;
            using (var memory = new MemoryStream())
            {
                read.CopyTo(memory);
                bytes = memory.ToArray();
            }
            bool bom = bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF;
            Encoding = bom ? Encoding.UTF8 : Encoding.Default;
            Preamble = bom ? Encoding.UTF8.GetPreamble() : new byte[0];
            string text = Encoding.GetString(bytes, Preamble.Length, bytes.Length - Preamble.Length);
            NewLine = text.Contains("\r\n") ? "\r\n" : "\n";
            EndsWithNewLine = text.EndsWith("\n");
            Lines.AddRange(text.Split('\n').Select(line => line.TrimEnd('\r')));
            if (EndsWithNewLine) Lines.RemoveAt(Lines.Count - 1);
            Output = write;
        }

        /// <summary>
        /// The name of the header last taken by ReadToNextHeader or ReadToHeader.
        /// </summary>
        public string CurrentHeader => Now.Header;

        /// <summary>
        /// Whether the line last read is a header.
        /// </summary>
        public bool IsHeader => Now.IsHeader;

        public bool IsEOF => Now.IsEOF;

        /// <summary>
        /// The name of the setting last read by ReadSetting (kept when a header or the end stops it).
        /// </summary>
        public string CurrentSetting => Now.SettingIndex < 0 ? null : Split(Lines[Now.SettingIndex]).Key.Trim();

        public string CurrentValue
        {
            get => Now.SettingIndex < 0 ? null : Split(Lines[Now.SettingIndex]).Value.Trim();
            set => Lines[Now.SettingIndex] = Split(Lines[Now.SettingIndex]).Key + "=" + value;
        }

        /// <summary>
        /// The current value as a list: "a, b, c".
        /// </summary>
        public string[] CurrentGroupValues
        {
            get => CurrentValue.Split(',').Select(value => value.Trim()).ToArray();
            set => CurrentValue = string.Join(", ", value);
        }

        /// <summary>
        /// Reads on to the next setting of this section. False at the end of the file, or at the
        /// next header, which stays to be taken by ReadToNextHeader or ReadToHeader.
        /// </summary>
        public bool ReadSetting()
        {
            while (!Now.HeaderPending && NextLine(out string line))
            {
                if (IsHeaderLine(line))
                {
                    Now.IsHeader = true;
                    Now.HeaderPending = true;
                    return false;
                }
                if (line.Contains("=") && !IsComment(line))
                {
                    Now.SettingIndex = Now.Index;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the next header (the one a ReadSetting stopped at, if any); false at the end of the
        /// file.
        /// </summary>
        public bool ReadToNextHeader()
        {
            if (!Now.HeaderPending)
            {
                string line;
                do
                {
                    if (!NextLine(out line)) return false;
                } while (!IsHeaderLine(line));
            }
            Now.HeaderPending = false;
            Now.IsHeader = true;
            Now.Header = Lines[Now.Index].Trim().Trim('[', ']').Trim();
            return true;
        }

        /// <summary>
        /// Takes headers until the one with this name; false when the file ends first.
        /// </summary>
        public bool ReadToHeader(string header)
        {
            while (ReadToNextHeader())
            {
                if (CurrentHeader == header) return true;
            }
            return false;
        }

        public Position GetCurrentPosition() => new Position { State = Now };

        /// <summary>
        /// Returns to a place met before; values changed since then stay changed.
        /// </summary>
        public void Back(Position position) => Now = position.State;

        private bool NextLine(out string line)
        {
            line = null;
            if (Now.IsEOF) return false;
            Now.IsHeader = false;
            if (++Now.Index >= Lines.Count)
            {
                Now.Index = Lines.Count;
                Now.IsEOF = true;
                return false;
            }
            line = Lines[Now.Index].Trim();
            return true;
        }

        private static bool IsHeaderLine(string line) => line.StartsWith("[") && line.EndsWith("]");

        private static bool IsComment(string line) => line.StartsWith(";") || line.StartsWith("#");

        private static KeyValuePair<string, string> Split(string line)
        {
            int equals = line.IndexOf('=');
            return new KeyValuePair<string, string>(line.Substring(0, equals), line.Substring(equals + 1));
        }

        public void Dispose()
        {
            if (Output == null) return;
            byte[] bytes = Encoding.GetBytes(string.Join(NewLine, Lines) + (EndsWithNewLine ? NewLine : ""));
            Output.Write(Preamble, 0, Preamble.Length);
            Output.Write(bytes, 0, bytes.Length);
            Output.Flush();
        }
    }
}
