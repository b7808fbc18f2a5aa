using System.Text;
using System.Threading.Tasks;

namespace BobsMethods
{
    /// <summary>
    /// Key derivation for site passwords.
    /// </summary>
    public static class Cryptography
    {
        private const int PASSWORD_KEY_ITERATIONS = 250000,
            PASSWORD_KEY_LENGTH = 32;

        /// <summary>
        /// Derives a site's 32-byte password key (PBKDF2) from its password, salted with the
        /// site's username (UTF-16, as PINs are). Slow by design, so it runs on its own thread.
        /// </summary>
        public static Task<byte[]> GeneratePasswordKeyAsync(string username, byte[] password)
        {
            byte[] salt = Encoding.Unicode.GetBytes(username);
            return Task.Factory.StartNew(() => Misc.GetKeyFromPassword(password, salt, PASSWORD_KEY_ITERATIONS, PASSWORD_KEY_LENGTH), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// As above, for a password typed as text (UTF-16, as PINs are).
        /// </summary>
        public static Task<byte[]> GeneratePasswordKeyAsync(string username, string password)
        {
            return GeneratePasswordKeyAsync(username, Encoding.Unicode.GetBytes(password));
        }
    }
}
