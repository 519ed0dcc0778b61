/*
 * Serializes bitmaps into a compact binary format (a one-byte type marker, then three Int32 values
 * for width, height and row stride, then the pixel rows) and reads that format back, optionally
 * with the part after the marker wrapped in gzip. Encode produces the two 32-bit variants. Decode
 * also accepts two 8-bit grayscale variants, which it expands to opaque 32-bit pixels, and it
 * falls back to plain JPEG data. ReadRow lets the decoder cope with a source stride that differs
 * from the destination bitmap's stride. The Base64 helpers run the same round trip through an
 * in-memory buffer so images can travel as text.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.IO.Compression;

namespace RobotControl.Hardware.Camera
{
    public static class BitmapEncoder
    {
        /// <summary>
        /// Each value is the first byte of an encoded stream. Decode treats 0x01 and 0x11 as
        /// gzip-compressed and 0x10 and 0x11 as one byte per pixel.
        /// </summary>
        public enum EncodingType
        {
            RAW_32BPP_UNCOMPRESSED = 0x00,
            RAW_32BPP_COMPRESSED = 0x01,
            RAW_8BPP_GRAYSCALE_UNCOMPRESSED = 0x10,
            RAW_8BPP_GRAYSCALE_COMPRESSED = 0x11
        }
        /// <summary>
        /// Each 32-bit branch locks the whole image, writes the marker byte raw and the header and
        /// rows through a BinaryWriter, then unlocks. Grayscale is expanded only by Decode.
        /// </summary>
        public static void Encode(Bitmap image, Stream outStream, EncodingType type)
        {
            switch (type)
            {
                case EncodingType.RAW_32BPP_COMPRESSED:
                    {
                        Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
                        // Locking as Format32bppArgb gives a fixed 4 bytes per pixel whatever the
                        // bitmap's own format, which is why Decode can assume 32-bit rows for
                        // these types.
                        BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                        // The marker is written before the gzip stream opens, so Decode can read
                        // it uncompressed and only then choose whether to wrap the input in a
                        // GZipStream.
                        outStream.WriteByte((byte)1);
                        // leaveOpen is true so that disposing the gzip stream flushes its final
                        // block without closing the caller's stream. The compressed data is
                        // complete only once this using block ends.
                        using (GZipStream zstream = new GZipStream(outStream, CompressionLevel.Optimal, true))
                        {
                            using (var writer = new BinaryWriter(zstream, Encoding.UTF8, true))
                            {
                                writer.Write(data.Width);
                                writer.Write(data.Height);
                                // Stride is negative for bottom-up bitmaps. The absolute value is
                                // the byte length of one row, so the header always carries a
                                // positive stride, for example 640 pixels × 4 = 2560.
                                int stride = Math.Abs(data.Stride);
                                writer.Write(stride);
                                byte[] scanline = new byte[stride];
                                // Scan0 + y * Stride steps through rows in memory order for either
                                // sign of stride, so row 0 is always the top row of the image.
                                for (int y = 0; y < data.Height; y++)
                                {
                                    // Stride is line-length in bytes, so we need own temporary buffer
                                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + (y * data.Stride), scanline, 0, stride);
                                    writer.Write(scanline);
                                }
                                writer.Flush();
                            }
                        }
                        // Unlocking happens only after the writer and gzip stream are disposed, so
                        // the pixel memory stays pinned while it is being copied.
                        image.UnlockBits(data);
                    }
                    break;
                case EncodingType.RAW_32BPP_UNCOMPRESSED:
                    {
                        Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
                        BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                        // For a 640×480 image the uncompressed output is 1 marker byte, 12 header
                        // bytes and 480 × 2560 = 1,228,800 pixel bytes.
                        outStream.WriteByte((byte)0);
                        using (var writer = new BinaryWriter(outStream, Encoding.UTF8, true))
                        {
                            writer.Write(data.Width);
                            writer.Write(data.Height);
                            int stride = Math.Abs(data.Stride);
                            writer.Write(stride);
                            byte[] scanline = new byte[stride];
                            for (int y = 0; y < data.Height; y++)
                            {
                                // Stride is line-length in bytes, so we need own temporary buffer
                                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + (y * data.Stride), scanline, 0, stride);
                                writer.Write(scanline);
                            }
                            writer.Flush();
                        }
                        image.UnlockBits(data);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns a new bitmap, or null when the data cannot be decoded. Any exception during
        /// header reading, bitmap creation or JPEG loading is turned into null by the outer catch.
        /// </summary>
        public static Bitmap Decode(Stream inStream)
        {
            Bitmap image = null;
            try
            {
                // Guess the type of the image by its first byte
                EncodingType type = (EncodingType)inStream.ReadByte();
                // On an empty stream ReadByte returns -1, which matches no case and falls to the
                // default branch.
                switch (type)
                {
                    case EncodingType.RAW_32BPP_COMPRESSED:
                        {
                            // The decompressor reads from the byte after the marker, and leaveOpen
                            // keeps the caller's stream usable afterwards.
                            using (var zstream = new GZipStream(inStream, CompressionMode.Decompress, true))
                            {
                                using (var reader = new BinaryReader(zstream, Encoding.UTF8, true))
                                {
                                    int width = reader.ReadInt32();
                                    int height = reader.ReadInt32();
                                    int stride = reader.ReadInt32();

                                    // A width or height from the header that is zero or negative
                                    // makes the Bitmap constructor throw, and the outer catch then
                                    // yields null.
                                    Bitmap tmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                                    Rectangle rect = new Rectangle(0, 0, width, height);
                                    BitmapData data = tmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                    int dstStride = Math.Abs(data.Stride);
                                    // Only as many bytes per row as both sides hold are copied.
                                    // With a stored stride of 2564 and a destination stride of
                                    // 2560, 2560 bytes are kept and ReadRow discards the other 4.
                                    int srcStride = Math.Min(stride, dstStride);
                                    try
                                    {
                                        // If a row read fails partway, the inner catch stops the
                                        // loop. Rows already copied are kept, and the partly
                                        // filled bitmap is still unlocked and returned.
                                        for (int y = 0; y < height; y++)
                                        {
                                            // Stride is line-length in bytes, so we need own temporary buffer
                                            System.Runtime.InteropServices.Marshal.Copy(ReadRow(reader, stride, srcStride), 0, data.Scan0 + (data.Stride * y), srcStride);
                                        }
                                    }
                                    catch (Exception) { }
                                    tmp.UnlockBits(data);
                                    image = tmp;
                                }
                            }
                        }
                        break;
                    case EncodingType.RAW_32BPP_UNCOMPRESSED:
                        {
                            using (var reader = new BinaryReader(inStream, Encoding.UTF8, true))
                            {
                                int width = reader.ReadInt32();
                                int height = reader.ReadInt32();
                                int stride = reader.ReadInt32();

                                Bitmap tmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                                Rectangle rect = new Rectangle(0, 0, width, height);
                                BitmapData data = tmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                int dstStride = Math.Abs(data.Stride);
                                int srcStride = Math.Min(stride, dstStride);
                                try
                                {
                                    for (int y = 0; y < height; y++)
                                    {
                                        // Stride is line-length in bytes, so we need own temporary buffer
                                        System.Runtime.InteropServices.Marshal.Copy(ReadRow(reader, stride, srcStride), 0, data.Scan0 + (data.Stride * y), srcStride);
                                    }
                                }
                                catch (Exception) { }
                                tmp.UnlockBits(data);
                                image = tmp;
                            }
                        }
                        break;
                    case EncodingType.RAW_8BPP_GRAYSCALE_COMPRESSED:
                        {
                            using (var zstream = new GZipStream(inStream, CompressionMode.Decompress, true))
                            {
                                using (var reader = new BinaryReader(zstream, Encoding.UTF8, true))
                                {
                                    int width = reader.ReadInt32();
                                    int height = reader.ReadInt32();
                                    int stride = reader.ReadInt32();

                                    Bitmap tmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                                    Rectangle rect = new Rectangle(0, 0, width, height);
                                    BitmapData data = tmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                    int dstStride = Math.Abs(data.Stride);
                                    // The source has one byte per pixel, so the destination stride
                                    // is divided by 4. Width 100 gives a destination stride of
                                    // 400, so at most 100 gray bytes are kept per row.
                                    int srcStride = Math.Min(stride, dstStride / 4);
                                    try
                                    {
                                        for (int y = 0; y < height; y++)
                                        {
                                            // Stride is line-length in bytes, so we need own temporary buffer
                                            byte[] srcArray = ReadRow(reader, stride, srcStride);
                                            // In memory a Format32bppArgb pixel is ordered blue,
                                            // green, red, alpha. Writing the gray value three
                                            // times and 255 last gives an opaque gray pixel.
                                            byte[] dstArray = new byte[srcArray.Length * 4];
                                            for (int i = 0; i < srcArray.Length; i++)
                                            {
                                                dstArray[i * 4] = srcArray[i];
                                                dstArray[i * 4 + 1] = srcArray[i];
                                                dstArray[i * 4 + 2] = srcArray[i];
                                                dstArray[i * 4 + 3] = 255;
                                            }
                                            // srcStride * 4 bytes form exactly the expanded
                                            // pixels. If the stream ended early the row is shorter
                                            // than that, the copy throws, and the inner catch ends
                                            // decoding.
                                            System.Runtime.InteropServices.Marshal.Copy(dstArray, 0, data.Scan0 + (data.Stride * y), srcStride * 4);
                                        }
                                    }
                                    catch (Exception) { }
                                    tmp.UnlockBits(data);
                                    image = tmp;
                                }
                            }
                        }
                        break;
                    case EncodingType.RAW_8BPP_GRAYSCALE_UNCOMPRESSED:
                        {
                            using (var reader = new BinaryReader(inStream, Encoding.UTF8, true))
                            {
                                int width = reader.ReadInt32();
                                int height = reader.ReadInt32();
                                int stride = reader.ReadInt32();

                                Bitmap tmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                                Rectangle rect = new Rectangle(0, 0, width, height);
                                BitmapData data = tmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                int dstStride = Math.Abs(data.Stride);
                                int srcStride = Math.Min(stride, dstStride / 4);
                                try
                                {
                                    for (int y = 0; y < height; y++)
                                    {
                                        // Stride is line-length in bytes, so we need own temporary buffer
                                        byte[] srcArray = ReadRow(reader, stride, srcStride);
                                        byte[] dstArray = new byte[srcArray.Length * 4];
                                        for (int i = 0; i < srcArray.Length; i++)
                                        {
                                            dstArray[i * 4] = srcArray[i];
                                            dstArray[i * 4 + 1] = srcArray[i];
                                            dstArray[i * 4 + 2] = srcArray[i];
                                            dstArray[i * 4 + 3] = 255;
                                        }
                                        System.Runtime.InteropServices.Marshal.Copy(dstArray, 0, data.Scan0 + (data.Stride * y), srcStride * 4);
                                    }
                                }
                                catch (Exception) { }
                                tmp.UnlockBits(data);
                                image = tmp;
                            }
                        }
                        break;
                    default:
                        {
                            // Rewinding requires a seekable stream. 0xFF 0xD8 is the JPEG
                            // start-of-image marker, so only JPEG data is loaded here, and
                            // anything else leaves image null.
                            inStream.Seek(0, SeekOrigin.Begin);
                            int firstByte = inStream.ReadByte();
                            int secondByte = inStream.ReadByte();
                            inStream.Seek(0, SeekOrigin.Begin);
                            if ((firstByte == 0xff) && (secondByte == 0xd8))
                            {
                                // The loaded image is copied into a new Bitmap, which is what
                                // callers receive.
                                image = new Bitmap(Image.FromStream(inStream));
                            }
                        }
                        break;
                }
            }
            catch (Exception)
            {
                image = null;
            }
            return image;
        }
        /// <summary>
        /// Returns the first keep bytes of a stored row and consumes the remaining stride - keep
        /// bytes, so the next call starts on the next row. The result may be shorter than keep if
        /// the stream ends.
        /// </summary>
        private static byte[] ReadRow(BinaryReader reader, int stride, int keep)
        {
            byte[] row = reader.ReadBytes(keep);
            int left = stride - keep;
            while (left > 0)
            {
                // The skipped bytes are read in chunks of at most 4096. A zero-length read means
                // the stream has ended and stops the loop instead of spinning forever.
                int n = reader.ReadBytes(Math.Min(left, 4096)).Length;
                if (n == 0)
                    break;
                left -= n;
            }
            return row;
        }

        /// <summary>
        /// Encodes into a MemoryStream and returns its bytes as Base64.
        /// </summary>
        public static string EncodeBase64(Bitmap image, EncodingType type)
        {
            using (MemoryStream mstream = new MemoryStream())
            {
                Encode(image, mstream, type);
                return Convert.ToBase64String(mstream.ToArray());
            }
        }

        /// <summary>
        /// Unlike Decode, a malformed Base64 string throws here, because the conversion runs before
        /// Decode's own catch.
        /// </summary>
        public static Bitmap DecodeBase64(string data)
        {
            using (MemoryStream mstream = new MemoryStream(Convert.FromBase64String(data)))
            {
                return Decode(mstream);
            }
        }
    }

}
