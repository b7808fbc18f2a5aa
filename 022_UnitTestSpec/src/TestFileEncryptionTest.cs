using BobsMethods;
using NUnit.Framework;
using System.Linq;
using System.Text;

namespace UnitTestSpec
{
    /// <summary>
    /// The client stores a test's files in one column through two writers (TestExtensionInfo.Save:
    /// Misc.Encrypt; SetFile: AESWriter.Encode) and reads them back through AESReader.Decode, as
    /// ReviewTest does when it hashes a saved test.
    /// </summary>
    class TestFileEncryptionTest
    {
        [Test]
        public void FilesWrittenEitherWayReadBackWithTheKey()
        {
            byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 spirometry report");

            using (var rijndael = BobsMethods.Misc.GetRijndael(key))
                CollectionAssert.AreEqual(pdf, (byte[])AESReader.Decode(BobsMethods.Misc.Encrypt(pdf, rijndael), typeof(byte[]), false, key));
            CollectionAssert.AreEqual(pdf, (byte[])AESReader.Decode(AESWriter.Encode(pdf, false, key), typeof(byte[]), false, key));
        }
    }
}
