using System;
using System.Windows.Forms;
using System.IO;

namespace DeviceInterfaces
{
    /// <summary>
    /// Some <see cref="Test"/>'s perform multi-step analyses. This class is intended to reflect
    /// the output of any one such step. Note that while the specifics of these classes depend
    /// on the exact technology being used, the <see cref="ID"/> property is supposed to provide
    /// some indication as to the purpose of the underlying data.
    /// </summary>
    public class DataFile
    {
        public   readonly string ID;
        /// <summary>
        /// When set, content is produced on demand from the ID and never held in _Content.
        /// </summary>
        private Func<string, Byte[]> _GetHiddenContent = null;
        private Byte[] _Content = null;

        public bool HasHiddenData
        { get { return _GetHiddenContent != null; } }
        /// <summary>
        /// Held bytes take precedence over the delegate. A delegate returning null reads as an
        /// empty array, and having neither throws.
        /// </summary>
        public Byte[] Content
        {
            get
            {
                if (_Content == null)
                {
                    if (_GetHiddenContent == null) throw new InvalidOperationException("No content was found");
                    else return _GetHiddenContent(ID) ?? new Byte[0];
                }
                return _Content;
            }
        }
        /// <summary>
        /// Returns false instead of throwing for a null or missing path so the constructor can
        /// report the path argument itself.
        /// </summary>
        private Boolean _RetrieveContentFromPath(String path)
        {
            if (path == null || !File.Exists(path)) return false;
            // The file is opened read-only and its bytes are copied out, so later changes to the
            // file do not affect this object.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            _Content = BobsMethods.Misc.WringStream(stream, 2000);
            return true;
        }

        public DataFile(String id, Byte[] content)
        {
            ID = id ?? throw new ArgumentNullException("id");
            _Content = content ?? throw new ArgumentNullException("content");
        }
        public DataFile(String id, String path)
        {
            if (path == null) throw new ArgumentNullException("path");
            ID = id ?? throw new ArgumentNullException("id");
            if (!_RetrieveContentFromPath(path)) throw new ArgumentException("Must be an existing file path", "path");
        }
        public DataFile(String id, Func<string, Byte[]> getContentDelegate)
        {
            ID = id ?? throw new ArgumentNullException("id");
            _GetHiddenContent = getContentDelegate ?? throw new ArgumentNullException("getContentDelegate");
        }
        /// <summary>
        /// Sets this data to be read through the given delegate, dropping any content held directly.
        /// </summary>
        /// <remarks>
        /// This method is useful as the underlying data will be hidden from the end-user.
        /// Because we will not allow the end-user to read it directly, we have a specific method just for this.
        /// </remarks>
        public void SetToHidden(Func<string, Byte[]> getContentDelegate)
        {
            _GetHiddenContent = getContentDelegate ?? throw new ArgumentNullException("getContentDelegate");
            // Cleared so Content goes through the delegate, since held bytes would otherwise win.
            _Content = null;
        }
    }
}
