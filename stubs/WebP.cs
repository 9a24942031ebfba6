// Replacement for Imazen.WebP, a WebP library that NuGet does not serve here. It decodes for real
// through Debian's libwebp (libwebp7).
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Imazen.WebP;

public class SimpleDecoder
{
    private const string LibWebP = "libwebp.so.7";

    [DllImport(LibWebP)]
    private static extern IntPtr WebPDecodeBGRA(byte[] data, UIntPtr dataSize, out int width, out int height);

    [DllImport(LibWebP)]
    private static extern void WebPFree(IntPtr ptr);

    /// <summary>
    /// Decodes the first <paramref name="length"/> bytes into a 32bpp ARGB bitmap; data that is not
    /// WebP throws.
    /// </summary>
    public Bitmap DecodeFromBytes(byte[] data, long length)
    {
        IntPtr pixels = WebPDecodeBGRA(data, (UIntPtr)length, out int width, out int height);
        if (pixels == IntPtr.Zero)
        {
            throw new ArgumentException("The data is not a WebP image.", nameof(data));
        }

        try
        {
            using var decoded = new Bitmap(width, height, width * 4, PixelFormat.Format32bppArgb, pixels);
            return new Bitmap(decoded);
        }
        finally
        {
            WebPFree(pixels);
        }
    }
}
