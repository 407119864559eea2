using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;

namespace DorriTor
{
    /// <summary>
    /// Helpers shared by the windows and the settings: encryption of the secrets stored in the
    /// config files, file sizes as text, the visual tree and avatar resizing.
    /// </summary>
    public static class Utilities
    {
        private const int IVLength      = 16;
        private const int HMACLength    = 32;

        /// <summary>
        /// Deflates the UTF-8 text, encrypts it with AES-256 (CBC, a random IV) and signs IV and
        /// ciphertext with HMAC-SHA256. The result is IV, ciphertext, then the HMAC.
        /// </summary>
        public static byte[] CompressAndEncrypt(string a_text, byte[] a_aesKey, byte[] a_hmacKey)
        {
            byte[] l_compressed;
            using (MemoryStream l_stream = new MemoryStream())
            {
                using (DeflateStream l_deflate = new DeflateStream(l_stream, CompressionMode.Compress))
                {
                    byte[] l_text = Encoding.UTF8.GetBytes(a_text);
                    l_deflate.Write(l_text, 0, l_text.Length);
                }
                l_compressed = l_stream.ToArray();
            }

            using (Aes l_aes = Aes.Create())
            {
                l_aes.Key = a_aesKey;
                l_aes.GenerateIV();
                using (ICryptoTransform l_encryptor = l_aes.CreateEncryptor())
                using (HMACSHA256 l_hmac = new HMACSHA256(a_hmacKey))
                {
                    byte[] l_cipher = l_encryptor.TransformFinalBlock(l_compressed, 0, l_compressed.Length);
                    byte[] l_result = new byte[IVLength + l_cipher.Length + HMACLength];
                    Buffer.BlockCopy(l_aes.IV, 0, l_result, 0, IVLength);
                    Buffer.BlockCopy(l_cipher, 0, l_result, IVLength, l_cipher.Length);
                    byte[] l_signature = l_hmac.ComputeHash(l_result, 0, IVLength + l_cipher.Length);
                    Buffer.BlockCopy(l_signature, 0, l_result, IVLength + l_cipher.Length, HMACLength);
                    return l_result;
                }
            }
        }

        /// <summary>
        /// Reverses CompressAndEncrypt. The HMAC is checked before anything is decrypted, and a
        /// value that is too short or wrongly signed throws a CryptographicException.
        /// </summary>
        public static string ValidateAndDecryptAndUncompress(byte[] a_data, byte[] a_aesKey, byte[] a_hmacKey)
        {
            if (a_data == null || a_data.Length < IVLength + 16 + HMACLength)
            {
                throw new CryptographicException("The encrypted value is too short.");
            }
            int l_cipherLength = a_data.Length - IVLength - HMACLength;

            using (HMACSHA256 l_hmac = new HMACSHA256(a_hmacKey))
            {
                byte[] l_signature = l_hmac.ComputeHash(a_data, 0, IVLength + l_cipherLength);
                // Every byte is compared, so the time taken tells nothing of where they differ.
                int l_difference = 0;
                for (int l_i = 0; l_i < HMACLength; l_i++)
                {
                    l_difference |= l_signature[l_i] ^ a_data[IVLength + l_cipherLength + l_i];
                }
                if (l_difference != 0)
                {
                    throw new CryptographicException("The encrypted value failed its HMAC check.");
                }
            }

            using (Aes l_aes = Aes.Create())
            {
                l_aes.Key = a_aesKey;
                byte[] l_iv = new byte[IVLength];
                Buffer.BlockCopy(a_data, 0, l_iv, 0, IVLength);
                l_aes.IV = l_iv;
                using (ICryptoTransform l_decryptor = l_aes.CreateDecryptor())
                {
                    byte[] l_compressed = l_decryptor.TransformFinalBlock(a_data, IVLength, l_cipherLength);
                    using (DeflateStream l_inflate = new DeflateStream(new MemoryStream(l_compressed), CompressionMode.Decompress))
                    using (StreamReader l_reader = new StreamReader(l_inflate, Encoding.UTF8))
                    {
                        return l_reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// A size in 1024-based units with at most one decimal, such as "512 B", "1.5 KB" or
        /// "50 GB".
        /// </summary>
        public static string FileSizePrint(long a_size)
        {
            string[] l_units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double l_size = a_size;
            int l_unit = 0;
            while (Math.Abs(l_size) >= 1024 && l_unit < l_units.Length - 1)
            {
                l_size /= 1024;
                l_unit++;
            }
            return l_size.ToString("0.#") + " " + l_units[l_unit];
        }

        /// <summary>
        /// The first descendant of type T, searched depth first, or null.
        /// </summary>
        public static T GetVisualChild<T>(Visual a_parent) where T : class
        {
            int l_count = VisualTreeHelper.GetChildrenCount(a_parent);
            for (int l_i = 0; l_i < l_count; l_i++)
            {
                Visual l_child = VisualTreeHelper.GetChild(a_parent, l_i) as Visual;
                if (l_child == null)
                {
                    continue;
                }
                T l_found = (l_child as T) ?? GetVisualChild<T>(l_child);
                if (l_found != null)
                {
                    return l_found;
                }
            }
            return null;
        }

        /// <summary>
        /// The image drawn at the given size in pixels.
        /// </summary>
        public static BitmapSource ResizeImage(BitmapSource a_source, int a_width, int a_height)
        {
            DrawingVisual l_visual = new DrawingVisual();
            using (DrawingContext l_context = l_visual.RenderOpen())
            {
                l_context.DrawImage(a_source, new System.Windows.Rect(0, 0, a_width, a_height));
            }
            RenderTargetBitmap l_bitmap = new RenderTargetBitmap(a_width, a_height, 96, 96, PixelFormats.Pbgra32);
            l_bitmap.Render(l_visual);
            return l_bitmap;
        }
    }
}
