using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dalvonia
{
    /// <summary>
    /// File hashes, and the 64-bit id of a path that backup, restore and the online service share.
    /// </summary>
    public class HashGenerator
    {
        private readonly HashAlgorithm _oAlgorithm;
        private byte[] _arrLastHash;

        public HashGenerator(HashAlgorithm oAlgorithm)
        {
            _oAlgorithm = oAlgorithm;
        }

        public byte[] byteArrComputeHash(Stream oStream)
        {
            _arrLastHash = _oAlgorithm.ComputeHash(oStream);
            return _arrLastHash;
        }

        /// <summary>
        /// The last hash computed, in lower-case hex.
        /// </summary>
        public override string ToString()
        {
            if (_arrLastHash == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(_arrLastHash.Length * 2);
            foreach (byte b in _arrLastHash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The id of a path: the first 8 bytes of the MD5 of its UTF-8 text, little-endian.
        /// </summary>
        public static ulong uComputeHashForString(string sText)
        {
            using (MD5 oMd5 = MD5.Create())
            {
                byte[] arrHash = oMd5.ComputeHash(Encoding.UTF8.GetBytes(sText ?? ""));
                return BitConverter.ToUInt64(arrHash, 0);
            }
        }

        /// <summary>
        /// The same id under the name the backup side uses.
        /// </summary>
        public static ulong sComputeHashForString(string sText)
        {
            return uComputeHashForString(sText);
        }
    }
}
