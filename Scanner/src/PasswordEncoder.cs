using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Scanner
{
    /// <summary>
    /// Encrypts with DES using the default mode and padding, and stores the result as Base64. With
    /// PKCS7 padding a 5-byte password becomes one 8-byte block, which is 12 Base64 characters. An
    /// 8-byte password gains a full padding block, giving 16 bytes and 24 characters.
    /// </summary>
    class PasswordEncoder
    {
        private string mEncryptedPassword;     // encryped password
        private string mByteArray = "KEY_PLACEHOLDER";     // encryption key
        /// <summary>
        /// The same vector is used in both directions, so changing it makes earlier stored values
        /// impossible to decrypt.
        /// </summary>
        private byte[] mInitializationVector = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        //Constructor.
        public PasswordEncoder() { }   // end of constructor             
        //Constructor with password
        public PasswordEncoder(string inPassword)
        {
            mEncryptedPassword = EncryptWithByteArray(inPassword, mByteArray);
        }   // end of constructor             

        public string EncryptWithByteArray(string inPassword)
        {
            // Also overwrites the stored encrypted value that the parameterless
            // DecryptWithByteArray reads.
            mEncryptedPassword = EncryptWithByteArray(inPassword, mByteArray);
            return mEncryptedPassword;
        }


        //Private methods of this class.    
        //Encrypts the given input using the given byte array method.
        private string EncryptWithByteArray(string inPassword, string inByteArray)
        {
            // Empty input returns empty without encrypting, and decryption mirrors this.
            if (inPassword == "") return "";
            try
            {
                //Byte array comes from a string.
                byte[] rgbKey = new byte[20];
                // DES requires an 8-byte key, so only the first 8 characters are used. The key
                // string must be at least 8 characters long and ASCII; otherwise Substring or
                // CreateEncryptor throws.
                rgbKey = Encoding.UTF8.GetBytes(inByteArray.Substring(0, 8));

                // Encrypt input password with rgbKey and mInitializationVector into
                // byte 64 byte array. Cryptostream is used to join memoryStream with Crypto Algorithm.
                DESCryptoServiceProvider dESCryptoServiceProvider = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(inPassword);
                MemoryStream memoryStream = new MemoryStream();
                var cryptoStream = new CryptoStream(memoryStream,
                   dESCryptoServiceProvider.CreateEncryptor(rgbKey, mInitializationVector),
                   CryptoStreamMode.Write);
                cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
                cryptoStream.FlushFinalBlock();

                //Return encrypted password.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                // Encryption failures reach the caller, unlike decryption failures, which are
                // reported in a message box.
                throw ex;
            }
        }    // end of method



        public string DecryptWithByteArray()
        {
            return DecryptWithByteArray(mEncryptedPassword, mByteArray);
        }
        /// <summary>
        /// The parameter shadows the field, so the stored encrypted value is neither read nor
        /// changed.
        /// </summary>
        public string DecryptWithByteArray(string mEncryptedPassword)
        {
            return DecryptWithByteArray(mEncryptedPassword, mByteArray);
        }
        //Decrypts the given input using the given byte array method.
        private string DecryptWithByteArray(string strText, string strEncrypt)
        {
            if (strText == "") return "";
            try
            {
                byte[] rgbKey = new byte[20];
                rgbKey = Encoding.UTF8.GetBytes(strEncrypt.Substring(0, 8));

                // Decrypt input password with rgbKey and mInitializationVector into
                // byte 64 byte array. Cryptostream is used to join memoryStream with Crypto Algorithm.
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                Byte[] inputByteArray;
                inputByteArray = Convert.FromBase64String(strText);
                MemoryStream memoryStream = new MemoryStream();
                var cryptoStream = new CryptoStream(memoryStream,
                   DES.CreateDecryptor(rgbKey, mInitializationVector),
                   CryptoStreamMode.Write);
                cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
                cryptoStream.FlushFinalBlock();

                //Return decrypted password.     
                Encoding encoding = Encoding.UTF8;
                // Invalid Base64, a different key or bad padding ends in the catch below. The
                // caller then gets "", which looks the same as an empty password.
                return encoding.GetString(memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return "";
            }

        }    // end of method

        
        public string EncryptedPassword
        {
            get { return mEncryptedPassword; }
            set { mEncryptedPassword = value; }
        }
        /// <summary>
        /// Changing the key affects later calls only. Values encrypted earlier still need the old
        /// key.
        /// </summary>
        public string ByteArray
        {
            get { return mByteArray; }
            set { mByteArray = value; }
        }


    }    //end of class

}     // end of namespace
