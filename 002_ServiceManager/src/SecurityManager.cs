/*
 * Keeps a randomly generated DES key on disk under the user's application-data folder, encrypted
 * with a literal key. That stored key is then used to decrypt a separate configuration file. The
 * constructor only makes sure the encrypted key file exists. ReadEncryptionKeyFromFile must run
 * next to load sSecretKey, which callers pass to ReadConfigFile. Each decryption writes a
 * plaintext temporary file, reads it back and deletes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Service_Manager
{
    class SecurityManager
    {
        /// <summary>
        /// Each pair is a plaintext temporary path and its encrypted counterpart. FileMode.Create
        /// makes files but not folders, so the folder must already exist.
        /// </summary>
        private string FirstKeyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Droid Manager", "lock");
        private string FirstEncryptedKeyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Droid Manager", "lock.inc");
        private string SecondKeyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Droid Manager", "store");
        private string SecondEncryptedKeyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Droid Manager", "store.inc");
        /// <summary>
        /// RtlZeroMemory fills Length bytes at Destination with zeros.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "RtlZeroMemory", SetLastError = false)]
        internal static extern bool ZeroMemory(
            IntPtr Destination,
            int Length);

        // Utility Variables
        internal string sSecretKey = string.Empty;

        public SecurityManager()
        {
            GenerateSaveEncryptionKey();
        }

        private void GenerateSaveEncryptionKey()
        {
            // An existing lock.inc is kept, so the key is generated once and later runs reuse it.
            if (!(File.Exists(FirstEncryptedKeyPath)))
            {
                using (var fSecretKeyStream = new FileStream(FirstKeyPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var sSecretKeyWriter = new StreamWriter(fSecretKeyStream))
                {
                    sSecretKeyWriter.WriteLine(GenerateKey());
                    // Flushing puts the key on disk before EncryptFile opens the same file for
                    // reading. The FileShare settings on both streams allow that read while this
                    // writer is still open.
                    sSecretKeyWriter.Flush();

                    EncryptFile(FirstKeyPath, FirstEncryptedKeyPath, "CHANGEME");

                    CleanUp("CHANGEME");
                }
                File.Delete(FirstKeyPath);
            }
        }

        public void ReadEncryptionKeyFromFile()
        {
            DecryptFile(FirstEncryptedKeyPath, FirstKeyPath, "CHANGEME");
            using (var fSecretKeyStream = new FileStream(FirstKeyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sSecretKeyReader = new StreamReader(fSecretKeyStream))
            {
                // ReadLine drops the newline that WriteLine added during generation, so sSecretKey
                // gets back exactly the key characters.
                sSecretKey = sSecretKeyReader.ReadLine();

                CleanUp("CHANGEME");
            }
            File.Delete(FirstKeyPath);
        }
        #region PublicMethods
        public string ReadConfigFile(string sSecretKey)
        {
            try
            {
                var sTemp = string.Empty;
                // A copy of the caller's key, so that CleanUp below wipes this one and not theirs.
                sSecretKey = string.Copy(sSecretKey);
                DecryptFile(SecondEncryptedKeyPath, SecondKeyPath, sSecretKey);
                using (var fConfigStream = new FileStream(SecondKeyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sConfigReader = new StreamReader(fConfigStream))
                {
                    sTemp = sConfigReader.ReadToEnd();

                    CleanUp(sSecretKey);
                }
                File.Delete(SecondKeyPath);
                return sTemp;
            }
            catch (Exception ex)
            {
                // Failures come back as a string starting with "-1;" instead of an exception, so
                // callers must check that prefix before treating the result as configuration text.
                return "-1;Error Reading Security File, Error Is: " + ex.Message;
            }
        }

        #endregion

        #region HelperMethods
        private void CleanUp(string Key)
        {
            // An interned string is every use of that literal: zeroing it would change them all.
            if ((object)string.IsInterned(Key) == Key)
                return;
            GCHandle pinnedKey = GCHandle.Alloc(Key, GCHandleType.Pinned);
            // Length counts UTF-16 chars of two bytes each, so an 8-character key clears 16 bytes.
            // Pinning stops the GC from moving the string between taking its address and zeroing
            // it.
            ZeroMemory(pinnedKey.AddrOfPinnedObject(), (Key.Length * 2));
            pinnedKey.Free();
        }

        internal string GenerateKey()
        {
            //Generate Key Must Be 8 Cahracters long, printable ASCII, so that it is read back as written
            DES desKeyGenerator = DES.Create();
            // Each random key byte becomes one char through '!' + b % 94. For example, a byte of
            // 200 gives 200 % 94 = 12, and '!' + 12 is '-'.
            return new string(Array.ConvertAll(desKeyGenerator.Key, b => (char)('!' + b % 94)));
        }

        internal void EncryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            using (var file = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var fileEncrypted = new FileStream(sOutputFilename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {

                DESCryptoServiceProvider desEncryption = new DESCryptoServiceProvider();
                // ASCII gives one byte per char, so an 8-character key yields the 8 bytes DES
                // requires. The same bytes also serve as the IV.
                desEncryption.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
                desEncryption.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
                ICryptoTransform encryptor = desEncryption.CreateEncryptor();
                CryptoStream encryptStream = new CryptoStream(fileEncrypted, encryptor, CryptoStreamMode.Write);
                byte[] fileBytes = new byte[file.Length];
                file.Read(fileBytes, 0, fileBytes.Length);
                encryptStream.Write(fileBytes, 0, fileBytes.Length);

                // Closing the CryptoStream writes the final padded block into fileEncrypted before
                // that stream closes.
                encryptStream.Close();
                file.Close();
                fileEncrypted.Close();
            }
        }


        internal void DecryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            try
            {
                DESCryptoServiceProvider desDecryption = new DESCryptoServiceProvider();
                desDecryption.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
                desDecryption.IV = ASCIIEncoding.ASCII.GetBytes(sKey);

                using (var file = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var fileDecrypted = new StreamWriter(sOutputFilename))
                {

                    ICryptoTransform decryptor = desDecryption.CreateDecryptor();
                    CryptoStream decryptStream = new CryptoStream(file, decryptor, CryptoStreamMode.Read);
                    fileDecrypted.Write(new StreamReader(decryptStream).ReadToEnd());
                    fileDecrypted.Flush();
                }
            }
            catch (Exception)
            {
                // Rethrowing leaves the exception unchanged. ReadConfigFile's catch turns it into
                // the "-1;" result, while ReadEncryptionKeyFromFile lets it reach its own caller.
                throw;
            }
        }
        #endregion //End Of Helper Methods
    }
}
