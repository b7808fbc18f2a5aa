using System;
using System.IO;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// Keeps notes in memory and appends them to one text file when FlushNotes is called. Each
    /// note is one line. Several processes may append to the same file.
    /// </summary>
    public class BasicLogger
    {
        private readonly object NotesLock = new object();
        private StringBuilder Notes = new StringBuilder();

        public string FilePath { get; }

        public BasicLogger(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));
            FilePath = filePath;
        }

        public void AddNote(string note)
        {
            lock (NotesLock)
                Notes.AppendLine(note);
        }

        public void FlushNotes()
        {
            lock (NotesLock)
            {
                if (Notes.Length == 0)
                    return;
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                byte[] content = Encoding.UTF8.GetBytes(Notes.ToString());
                using (var file = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    file.Write(content, 0, content.Length);
                Notes.Clear();
            }
        }
    }
}
