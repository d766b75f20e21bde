using System;
using System.Security.Cryptography;

namespace Untitled
{
    /// <summary>
    /// The salted PBKDF2 hashes that dsync.s3db keeps in place of the master and user passwords.
    /// The control panel, which sets the passwords, builds this file too.
    /// </summary>
    static class PasswordHash
    {

        private const String Prefix = "pbkdf2:";

        public static String Create(String Password)
        {

            Byte[] salt = new Byte[16];

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(salt);

            return Hash(Password, salt);

        }

        /// <summary>
        /// Whether Password is the one stored: a hash from Create, or a password that an older
        /// version stored as it is.
        /// </summary>
        public static Boolean Verify(String Password, String Stored)
        {

            if (!Stored.StartsWith(Prefix))
                return Password == Stored;

            return Hash(Password, Convert.FromBase64String(Stored.Split(':')[1])) == Stored;

        }

        private static String Hash(String Password, Byte[] Salt)
        {

            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Password, Salt, 10000, HashAlgorithmName.SHA256))
                return Prefix + Convert.ToBase64String(Salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));

        }

    }
}
