/*
 * Checks an update password against a salted SHA-256 verifier stored in build metadata under a
 * source root. ReadBuildGate loads the JSON gate file, refusing reparse points and sizes outside 1
 * byte to 16 KiB, then Validate checks the schema number, the 16-byte Base64 salt and the verifier
 * format. Verify normalizes the entered password to 32 lowercase hex characters, hashes the salt
 * followed by the password bytes, and compares the result with the decoded verifier. A null gate
 * means no password is required: Validate accepts it and Verify returns true.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Brinevan;

namespace TalroNo
{
    /// <summary>
    /// Public build metadata containing only the public salt and SHA-256
    /// verifier.
    /// </summary>
    public sealed class UpdatePasswordGate
    {
        public int Schema { get; set; }
        public string Salt { get; set; }
        public string Verifier { get; set; }
    }

    internal static class UpdatePasswordVerifier
    {
        private const int GateSchema = 1;
        private const int SaltBytes = 16;
        private const int PasswordHexCharacters = 32;

        /// <summary>
        /// A null gate means the build carries no update password.
        /// </summary>
        internal static bool HasGate(UpdatePasswordGate gate)
        {
            return gate != null;
        }

        internal static void Validate(UpdatePasswordGate gate)
        {
            if (gate == null)
                return;
            byte[] salt;
            try
            {
                // A null salt is decoded as empty text, giving zero bytes that the 16-byte length
                // check below rejects.
                salt = Convert.FromBase64String(gate.Salt ?? "");
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException(
                    Locale.T("Некорректная соль пароля обновления."),
                    exception);
            }
            if (gate.Schema != GateSchema || salt.Length != SaltBytes ||
                !HashUtil.IsSha256(gate.Verifier))
            {
                throw new InvalidDataException(
                    Locale.T("Некорректная проверка пароля обновления."));
            }
        }

        internal static bool Verify(UpdatePasswordGate gate, string password)
        {
            if (gate == null)
                return true;
            // Validate runs first so that the later FromBase64String and HexToBytes calls see a
            // checked gate, and broken metadata throws instead of returning false.
            Validate(gate);
            string normalized = Normalize(password);
            if (normalized == null)
                return false;
            byte[] salt = Convert.FromBase64String(gate.Salt);
            // Normalize keeps only 0-9 and a-f, so ASCII encoding loses nothing, and the hash
            // input is the 16 salt bytes followed by the 32 password bytes, 48 bytes in all.
            byte[] secret = Encoding.ASCII.GetBytes(normalized);
            byte[] material = new byte[salt.Length + secret.Length];
            Buffer.BlockCopy(salt, 0, material, 0, salt.Length);
            Buffer.BlockCopy(secret, 0, material, salt.Length, secret.Length);
            byte[] actual;
            using (SHA256 sha256 = SHA256.Create())
            {
                actual = sha256.ComputeHash(material);
            }
            byte[] expected = HexToBytes(gate.Verifier);
            if (expected == null || expected.Length != actual.Length)
                return false;
            // Every byte pair is XORed and OR-ed into one value, which is checked once at the end,
            // so the loop runs the same length wherever the first mismatch lies.
            int difference = 0;
            for (int index = 0; index < actual.Length; index++)
            {
                difference |= actual[index] ^ expected[index];
            }
            return difference == 0;
        }

        internal static UpdatePasswordGate ReadBuildGate(string sourceRoot)
        {
            string metadataRoot = Path.Combine(
                Path.GetFullPath(sourceRoot), ".dramevex-updater");
            string path = Path.Combine(metadataRoot, "ue5-update-auth.json");
            // A missing file returns null, meaning no gate, while a file that exists but is
            // invalid throws.
            if (!File.Exists(path))
                return null;
            // The metadata folder and the file are both checked for reparse points, such as
            // symbolic links or junctions, before anything is read.
            if ((File.GetAttributes(metadataRoot) &
                    FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(path) &
                    FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(Locale.T(
                    "Файл пароля обновления не должен быть ссылкой."));
            }
            FileInfo info = new FileInfo(path);
            if (info.Length <= 0 || info.Length > 16 * 1024)
            {
                throw new InvalidDataException(Locale.T(
                    "Некорректный размер файла пароля обновления."));
            }
            UpdatePasswordGate gate = JsonStore.Deserialize<UpdatePasswordGate>(
                File.ReadAllText(path, Encoding.UTF8));
            Validate(gate);
            return gate;
        }

        internal static string Normalize(string password)
        {
            // Dashes and whitespace are dropped and letters are lowercased, so "AB-CD" becomes
            // "abcd". That result has only 4 characters, so it returns null. Any other character,
            // or a total other than 32, also yields null.
            if (string.IsNullOrWhiteSpace(password))
                return null;
            StringBuilder builder = new StringBuilder(PasswordHexCharacters);
            foreach (char raw in password)
            {
                if (raw == '-' || char.IsWhiteSpace(raw))
                    continue;
                char value = char.ToLowerInvariant(raw);
                bool digit = value >= '0' && value <= '9';
                bool hex = value >= 'a' && value <= 'f';
                if (!digit && !hex)
                    return null;
                builder.Append(value);
            }
            return builder.Length == PasswordHexCharacters
                ? builder.ToString() : null;
        }

        private static byte[] HexToBytes(string value)
        {
            if (!HashUtil.IsSha256(value))
                return null;
            // Each pair of hex characters becomes one byte, high nibble first; for example "a1"
            // gives (10 << 4) | 1 = 161.
            byte[] result = new byte[value.Length / 2];
            for (int index = 0; index < result.Length; index++)
            {
                int high = HexDigit(value[index * 2]);
                int low = HexDigit(value[index * 2 + 1]);
                result[index] = (byte)((high << 4) | low);
            }
            return result;
        }

        private static int HexDigit(char value)
        {
            if (value >= '0' && value <= '9')
                return value - '0';
            if (value >= 'a' && value <= 'f')
                return value - 'a' + 10;
            // Characters outside 0-9 and a-f are mapped as if they were A-F.
            return value - 'A' + 10;
        }
    }

}
