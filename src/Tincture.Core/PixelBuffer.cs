/*
 * Holds an image as a flat row-major Vector3 array and derives new buffers from it by bilinear
 * resizing, sparse sampling for statistics, per-pixel colour transforms and EXIF reorientation.
 * Resized and Oriented can return this same buffer, and Samples can return the live array, so
 * callers may end up sharing storage. Resized and Applying fill rows in parallel.
 */
using System.Numerics;

namespace Tincture.Core;

/// <summary>A width by height grid of colour values stored row by row.</summary>
public sealed class PixelBuffer
{
    public int Width { get; }

    public int Height { get; }

    public Vector3[] Pixels { get; }

    public PixelBuffer(int width, int height, Vector3[] pixels)
    {
        // The array is kept as given, not copied, and must hold exactly width times height values.
        if (width <= 0 || height <= 0 || pixels.Length != width * height) throw new ArgumentException("bad pixel buffer");
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public PixelBuffer(int width, int height, Vector3 fill = default) : this(width, height, Filled(width * height, fill))
    {
    }

    private static Vector3[] Filled(int count, Vector3 fill)
    {
        var a = new Vector3[count];
        // New arrays are already zero, so filling is only needed for a non-zero colour.
        if (fill != Vector3.Zero)
        {
            Array.Fill(a, fill);
        }
        return a;
    }

    public Vector3 this[int x, int y]
    {
        get => Pixels[y * Width + x];
        set => Pixels[y * Width + x] = value;
    }

    /// <summary>Bilinear, sampling at pixel centres.</summary>
    public PixelBuffer Resized(int w, int h)
    {
        if (w == Width && h == Height) return this;
        var output = new Vector3[w * h];
        // Each output pixel centre maps back to a source position; shrinking height 4 to 2 gives
        // sy = 2, so output row 0 lands at 0.5 and blends source rows 0 and 1 equally.
        float sx = (float)Width / w, sy = (float)Height / h;
        var src = Pixels;
        Parallel.For(0, h, y =>
        {
            float fy = MathF.Max(0, (y + 0.5f) * sy - 0.5f);
            // Clamping neighbours to the last row and column repeats edge pixels when upscaling
            // instead of reading past the buffer.
            int y0 = Math.Min((int)fy, Height - 1), y1 = Math.Min(y0 + 1, Height - 1);
            float ty = fy - y0;
            for (int x = 0; x < w; x++)
            {
                float fx = MathF.Max(0, (x + 0.5f) * sx - 0.5f);
                int x0 = Math.Min((int)fx, Width - 1), x1 = Math.Min(x0 + 1, Width - 1);
                float tx = fx - x0;
                var top = src[y0 * Width + x0] + (src[y0 * Width + x1] - src[y0 * Width + x0]) * tx;
                var bottom = src[y1 * Width + x0] + (src[y1 * Width + x1] - src[y1 * Width + x0]) * tx;
                output[y * w + x] = top + (bottom - top) * ty;
            }
        });
        return new(w, h, output);
    }

    /// <summary>An evenly spaced sample, for statistics.</summary>
    public Vector3[] Samples(int maxCount)
    {
        // Small buffers return the pixel array itself, so the result must not be modified.
        if (Pixels.Length <= maxCount) return Pixels;
        // With 10 pixels and maxCount 4 the step is 2.5, picking indices 0, 2, 5 and 7.
        double step = (double)Pixels.Length / maxCount;
        var output = new Vector3[maxCount];
        for (int i = 0; i < maxCount; i++) output[i] = Pixels[Math.Min(Pixels.Length - 1, (int)(i * step))];
        return output;
    }

    public PixelBuffer Applying(IColorTransform transform)
    {
        var output = new Vector3[Pixels.Length];
        var src = Pixels;
        // Rows run in parallel, so transform.Apply is called from several threads at once.
        Parallel.For(0, Height, y =>
        {
            int row = y * Width;
            for (int x = 0; x < Width; x++)
            {
                output[row + x] = transform.Apply(src[row + x]);
            }
        });
        return new(Width, Height, output);
    }

    /// <summary>EXIF orientation, 1 being as stored.</summary>
    public PixelBuffer Oriented(int orientation)
    {
        if (orientation is < 2 or > 8) return this;
        // Orientations 5 to 8 transpose, so width and height swap; a 4 by 3 image with orientation
        // 6 becomes 3 by 4, its top-left output pixel taken from the source's bottom-left.
        bool swap = orientation >= 5;
        int nw = swap ? Height : Width, nh = swap ? Width : Height;
        var output = new Vector3[nw * nh];
        for (int y = 0; y < nh; y++)
        {
            for (int x = 0; x < nw; x++)
            {
                int sx, sy;
                switch (orientation)
                {
                    case 2: (sx, sy) = (Width - 1 - x, y); break;
                    case 3: (sx, sy) = (Width - 1 - x, Height - 1 - y); break;
                    case 4: (sx, sy) = (x, Height - 1 - y); break;
                    case 5: (sx, sy) = (y, x); break;
                    case 6: (sx, sy) = (y, Height - 1 - x); break;
                    case 7: (sx, sy) = (Width - 1 - y, Height - 1 - x); break;
                    // The default branch handles orientation 8, since every value outside 2 to 8
                    // returned earlier.
                    default: (sx, sy) = (Width - 1 - y, x); break;
                }
                output[y * nw + x] = Pixels[sy * Width + sx];
            }
        }
        return new(nw, nh, output);
    }
}
