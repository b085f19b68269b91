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
        public string Hash { get; }

        public LoadResult(byte[] data, UploadFormat format, string hash)
        {
            Data = data;
            Format = format;
            Hash = hash;
        }

        public bool VerifyHash()
        {
            using (var sha = SHA256.Create())
            {
                var hash = string.Concat(sha.ComputeHash(Data).Select(b => b.ToString("x2")));
                return string.Equals(hash, Hash?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
