using System;
using System.IO;

namespace VALRARIX
{
    public static partial class Shared
    {
        /// <summary>
        /// %PUBLIC%\Documents, the documents folder all users share (where VALRARIX Server
        /// downloads to and uploads from by default). Where neither the environment (PUBLIC) nor
        /// the system names one (Mono), the user's documents folder.
        /// </summary>
        public static readonly string COMMON_DOCUMENTS_FOLDER = GetCommonDocumentsFolder();

        private static string GetCommonDocumentsFolder()
        {
            string publicRoot = Environment.GetEnvironmentVariable("PUBLIC");
            if (!string.IsNullOrEmpty(publicRoot))
                return Path.Combine(publicRoot, "Documents");
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : folder;
        }
    }
}
