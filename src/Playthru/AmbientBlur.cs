/*
 * Blurs a BGRA pixel buffer along rows or columns with a running box sum, can scale the colours
 * down, and turns a Gaussian sigma into a box radius. Callers repeat Blur, alternating directions,
 * to approximate a Gaussian.
 */
using Vortice.DXGI;

namespace Playthru;

internal static class AmbientBlur
{
    public const int Passes = 3;

    public static void Blur(byte[] source, byte[] destination,
        int width, int height, int radius, bool horizontal,
        float darken, bool applyDarken)
    {
        // With no radius and no darkening the pass is a plain copy; radius 0 with darkening still
        // runs BoxPass with a one-pixel window.
        if (radius <= 0 && !applyDarken)
        {
            Array.Copy(source, destination, width * height * 4);
            return;
        }
        BoxPass(source, destination, width, height, radius, horizontal, darken, applyDarken);
    }

    public static int RadiusFor(float sigma, int passes)
    {
        if (sigma <= 0.01f || passes < 1) return 0;
        // Box width w = sqrt(12σ²/n + 1) and radius (w-1)/2: sigma 4 over 3 passes gives sqrt(65)
        // ≈ 8.06, so 3.53, rounded to 4.
        return (int)Math.Round((Math.Sqrt(12.0 * sigma * sigma / passes + 1.0) - 1.0) / 2.0);
    }

    private static void BoxPass(byte[] source, byte[] destination,
        int width, int height, int radius, bool horizontal,
        float darken, bool applyDarken)
    {
        int window = radius * 2 + 1;
        int lineCount = horizontal ? height : width;
        int lineLength = horizontal ? width : height;
        // Rows step 4 bytes per pixel and columns a whole row; source and destination must be
        // different arrays, since source is still read after destination is written.
        int stride = horizontal ? 4 : width * 4;
        int lineStride = horizontal ? width * 4 : 4;
        // Fixed-point 1/window scaled by 2^24; sums carry 8 fraction bits. Window 3 gives 5592405,
        // and pixels 10, 20, 30 sum to 15360, times it >>24 is 5119, and (5119+128)>>8 is 20.
        int reciprocal = (int)((0x1000000L + window / 2) / window);

        for (int line = 0; line < lineCount; line++)
        {
            int baseOffset = line * lineStride;
            long sumBlue = 0, sumGreen = 0, sumRed = 0;

            // Prime the window; Clamp repeats the edge pixel for positions off the line.
            for (int offset = -radius; offset <= radius; offset++)
            {
                int index = baseOffset + Clamp(offset, 0, lineLength - 1) * stride;
                sumBlue += (long)source[index] << 8;
                sumGreen += (long)source[index + 1] << 8;
                sumRed += (long)source[index + 2] << 8;
            }

            for (int position = 0; position < lineLength; position++)
            {
                int writeIndex = baseOffset + position * stride;

                int blue = (int)((sumBlue * reciprocal >> 24) + 128 >> 8);
                int green = (int)((sumGreen * reciprocal >> 24) + 128 >> 8);
                int red = (int)((sumRed * reciprocal >> 24) + 128 >> 8);

                if (applyDarken)
                {
                    blue = (int)(blue * darken);
                    green = (int)(green * darken);
                    red = (int)(red * darken);
                    if (blue > 255) blue = 255;
                    if (green > 255) green = 255;
                    if (red > 255) red = 255;
                }

                destination[writeIndex] = (byte)blue;
                destination[writeIndex + 1] = (byte)green;
                destination[writeIndex + 2] = (byte)red;
                destination[writeIndex + 3] = 255;

                // Slide the window: drop position-radius and add position+radius+1, both clamped
                // to the line.
                int leaving = baseOffset + Clamp(position - radius, 0, lineLength - 1) * stride;
                int entering = baseOffset + Clamp(position + radius + 1, 0, lineLength - 1) * stride;
                sumBlue += (long)source[entering] - source[leaving] << 8;
                sumGreen += (long)source[entering + 1] - source[leaving + 1] << 8;
                sumRed += (long)source[entering + 2] - source[leaving + 2] << 8;
            }
        }
    }

    private static int Clamp(int value, int low, int high)
    {
        if (value < low) return low;
        if (value > high) return high;
        return value;
    }
}
