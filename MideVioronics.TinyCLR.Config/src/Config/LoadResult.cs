using System;
using System.Linq;
using System.Security.Cryptography;
using MideVioronics.Bootloader.Interface;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// A firmware image read from a source, with the catalogue's hash (SHA-256, hexadecimal) to check it against.
    /// </summary>
    public class LoadResult
    {
        public byte[] Data { get; }
        public UploadFormat Format { get; }

        readonly string hash;

        public LoadResult(byte[] data, UploadFormat format, string hash)
        {
            Data = data;
            Format = format;
            this.hash = hash;
        }

        public bool VerifyHash()
        {
            using (var sha = SHA256.Create())
            {
                var actual = string.Concat(sha.ComputeHash(Data).Select(b => b.ToString("x2")));
                return string.Equals(actual, this.hash?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
