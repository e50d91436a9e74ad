using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DXRenderer;

/// <summary>
/// Fast vision analysis of a window's client area using PrintWindow, with a GDI screen copy as fallback.
/// </summary>
public class FastVisionAnalyzer
{
    [StructLayout(LayoutKind.Sequential)]
    struct ClientRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    static extern bool GetClientRect(IntPtr hWnd, ref ClientRect lpRect);

    [DllImport("user32.dll")]
    static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

    [DllImport("user32.dll")]
    static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);
    
    private readonly IntPtr _windowHandle;
    
    // Previous frame, kept for motion detection
    private byte[]? _prevBuffer;
    private int _prevWidth;
    private int _prevHeight;
    
    public FastVisionAnalyzer(IntPtr hwnd)
    {
        _windowHandle = hwnd;
    }
    
    /// <summary>
    /// Fast analysis: captures the window into a 64x36 bitmap, computes metrics.
    /// Returns: (brightness 0-1, motion 0-1, contrast 0-1)
    /// </summary>
    public (float brightness, float motion, float contrast) Analyze()
    {
        ClientRect rect = default;
        // On failure it returns neutral values (mid brightness, no motion, mid contrast) and keeps
        // the previous frame untouched.
        if (!GetClientRect(_windowHandle, ref rect))
            return (0.5f, 0, 0.5f);
        
        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0)
            return (0.5f, 0, 0.5f);
        
        // Capture at 64x36 (16:9 aspect, very fast resize via GDI)
        const int vw = 64, vh = 36;
        // 24bpp rows are padded to a 4-byte stride. At 64 px wide a row is exactly 192 bytes, but
        // the reads below still use Stride.
        using var small = new Bitmap(vw, vh, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(small))
        {
            // SourceCopy overwrites pixels instead of blending, so the new frame does not mix with
            // whatever the bitmap already holds.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            
            // Print the client area (flag 1, PW_CLIENTONLY) into a full-size bitmap
            using var capture = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var capG = Graphics.FromImage(capture))
            {
                IntPtr srcHdc = capG.GetHdc();
                bool printed = PrintWindow(_windowHandle, srcHdc, 1);
                // The HDC must be released before the Graphics object is used again, including the
                // CopyFromScreen call in the fallback path.
                capG.ReleaseHdc(srcHdc);

                if (!printed)
                {
                    // Fallback: copy from screen. The client rect origin is (0,0), so this converts
                    // the client area's top-left to screen coordinates for CopyFromScreen.
                    var sp = new Point(rect.Left, rect.Top);
                    ClientToScreen(_windowHandle, ref sp);
                    capG.CopyFromScreen(sp.X, sp.Y, 0, 0, new Size(width, height));
                }
            }
            // Scales the full-size copy down to 64x36.
            g.DrawImage(capture, 0, 0, vw, vh);
        }
        
        // Lock bits for fast pixel access
        var bits = small.LockBits(new Rectangle(0, 0, vw, vh), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        int stride = bits.Stride;
        int bytes = stride * vh;
        var buf = new byte[bytes];
        Marshal.Copy(bits.Scan0, buf, 0, bytes);
        small.UnlockBits(bits);
        
        // Analyze: brightness, variance (contrast), inter-frame difference (motion) 
        float brightness = 0f, sumR = 0f, sumG = 0f, sumB = 0f;
        float sumR2 = 0f, sumG2 = 0f, sumB2 = 0f;
        int count = vw * vh;
        
        for (int y = 0; y < vh; y++)
        {
            for (int x = 0; x < vw; x++)
            {
                // Pixels are stored as B, G, R, so the byte order is reversed relative to the
                // variable names.
                int idx = (y * stride) + (x * 3);
                float b = buf[idx + 0];
                float g = buf[idx + 1];
                float r = buf[idx + 2];
                
                // Rec. 601 luma weights. They sum to 1, so the average divided by 255 falls in
                // 0-1.
                brightness += 0.299f * r + 0.587f * g + 0.114f * b;
                sumR += r; sumG += g; sumB += b;
                sumR2 += r * r; sumG2 += g * g; sumB2 += b * b;
            }
        }
        
        brightness = brightness / count / 255f;
        float meanR = sumR / count, meanG = sumG / count, meanB = sumB / count;
        // Variance is E[x²] - mean². It is clamped at 0 because float rounding can make it
        // slightly negative.
        float varR = MathF.Max(0, sumR2 / count - meanR * meanR);
        float varG = MathF.Max(0, sumG2 / count - meanG * meanG);
        float varB = MathF.Max(0, sumB2 / count - meanB * meanB);
        // The combined RGB standard deviation is scaled so that 128 maps to 1. For example, a
        // per-channel std of 74 gives sqrt(3·74²)≈128, which maps to 1.
        float contrast = Math.Clamp((float)Math.Sqrt(varR + varG + varB) / 128f, 0f, 1f);
        
        // Motion: compare with previous frame
        float motion = 0f;
        // The first call has no previous frame, so motion stays 0.
        if (_prevBuffer != null && _prevWidth == vw && _prevHeight == vh && _prevBuffer.Length == bytes)
        {
            float totalDiff = 0f;
            // This walks every byte, including any row padding, in steps of 3. Both buffers share
            // the same layout, so positions correspond. bytes/3 is the divisor used below.
            for (int i = 0; i < bytes; i += 3)
            {
                float dr = Math.Abs(buf[i + 0] - _prevBuffer[i + 0]);
                float dg = Math.Abs(buf[i + 1] - _prevBuffer[i + 1]);
                float db = Math.Abs(buf[i + 2] - _prevBuffer[i + 2]);
                totalDiff += dr + dg + db;
            }
            int pixels = bytes / 3;
            // A mean absolute RGB difference of 64 per pixel maps to full motion. For example, a
            // summed difference of 32 per pixel gives 0.5.
            motion = Math.Clamp(totalDiff / pixels / 64f, 0f, 1f);
        }
        
        // The new buffer is stored by reference, and a fresh array is allocated on every call.
        _prevBuffer = buf;
        _prevWidth = vw;
        _prevHeight = vh;
        
        return (brightness, motion, contrast);
    }
}
