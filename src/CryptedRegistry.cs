/*
 * Stores string settings in the registry in encrypted form. SetHKCUValue encrypts the value and
 * writes Base64 text through the base class. GetHKCUValue reads through the base class and
 * decrypts. Both directions derive the key from the instance password and the shared static salt,
 * so a value can only be read back with the password that wrote it.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

namespace Licensing
{
  class CryptedRegistry : RegistryUtils
  {
    private string password;
    /// <summary>
    /// The salt is static and fixed, so equal passwords derive equal keys across instances and
    /// runs, which is what lets a later run decrypt stored values.
    /// </summary>
    private static byte[] _salt = Encoding.ASCII.GetBytes("LicensingSalt");
    public CryptedRegistry(string password) : base() 
    {
      this.password = password;
    }

    public CryptedRegistry(string appName, string password)
      : base(appName) 
    {
      this.password = password;
    }

    public override string GetHKCUValue(string key)
    {
      // A missing or non-string value comes back from the base as null, and decrypt returns null
      // for null or empty input, so an absent setting yields null rather than an exception.
      return decrypt(base.GetHKCUValue(key));
    }

    public override void SetHKCUValue(string key, string value)
    {
      base.SetHKCUValue(key, encrypt(value));
    }


    /// <summary>
    /// The stored layout is a 4-byte IV length, then the IV, then the ciphertext. The IV is the one
    /// RijndaelManaged creates when it is constructed, so it differs per call and must travel with
    /// the data. Empty values throw, so an empty string can never be stored.
    /// </summary>
    string encrypt(string val)
    {
      byte[] cipher = null;
      if (string.IsNullOrEmpty(val))
        throw new ArgumentNullException("val");
      if (string.IsNullOrEmpty(password))
        throw new ArgumentNullException("password");

      RijndaelManaged key = null;
      try
      {
        Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(password, _salt);
        key = new RijndaelManaged();
        // KeySize is in bits; at the default 256 this draws 32 bytes of PBKDF2 output, and decrypt
        // must request the same count.
        key.Key = rdb.GetBytes(key.KeySize / 8);
        var enc = key.CreateEncryptor(key.Key, key.IV);
        using (MemoryStream ms = new MemoryStream())
        {
          // With a 16-byte IV this writes 4 length bytes then 16 IV bytes, so the ciphertext
          // starts at offset 20.
          ms.Write(BitConverter.GetBytes(key.IV.Length), 0, 4);
          ms.Write(key.IV, 0, key.IV.Length);
          using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
          {
            using (StreamWriter sw = new StreamWriter(cs))
            {
              sw.Write(val);
            }
          }
          // The writer and CryptoStream are disposed first so the final padded block is flushed.
          // MemoryStream.ToArray still works after the disposed CryptoStream has closed it.
          cipher = ms.ToArray();
        }
      }
      finally
      {
        // Clear wipes the key material even when encryption throws.
        if (key != null)
          key.Clear();
      }

      return Convert.ToBase64String(cipher);

      
    }

    string decrypt(string cipher) 
    {
      if (string.IsNullOrEmpty(cipher)) 
        return null;

      if (string.IsNullOrEmpty(password))
        throw new ArgumentNullException("password");

      RijndaelManaged key = null;
      string ret = null;
      try
      {
        Rfc2898DeriveBytes rdb =
          new Rfc2898DeriveBytes(password, _salt);
        var cipherTxt = Convert.FromBase64String(cipher);
        using (var msText = new MemoryStream(cipherTxt))
        {
          key = new RijndaelManaged();
          key.Key = rdb.GetBytes(key.KeySize / 8);
          // Reading the prefix and IV leaves the stream positioned at the ciphertext, which is
          // where the CryptoStream starts reading.
          key.IV = ReadByteArray(msText);
          var decryptor = key.CreateDecryptor(key.Key, key.IV);
          using (CryptoStream cs = new CryptoStream(msText, decryptor, CryptoStreamMode.Read))
          {
            using (StreamReader sr = new StreamReader(cs))
            {
              ret = sr.ReadToEnd();
            }
          }
        }
      }
      finally
      {
        if (key != null)
          key.Clear();
      }

      return ret;
    }

    /// <summary>
    /// Reads a 4-byte Int32 length in machine byte order, then exactly that many bytes. A short
    /// read at either step throws. A single Read call is taken as enough, which holds for a
    /// MemoryStream.
    /// </summary>
    private static byte[] ReadByteArray(Stream s)
    {
      byte[] rawLength = new byte[4];
      if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
      {
        throw new SystemException("Stream did not contain properly formatted byte array");
      }

      byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
      if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
      {
        throw new SystemException("Did not read byte array properly");
      }

      return buffer;
    }
  }
}
