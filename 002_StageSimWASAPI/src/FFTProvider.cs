/*
 * Computes a Hamming-windowed magnitude spectrum with an in-place radix-2 FFT. The window and the
 * real and imaginary scratch arrays are static and rebuilt only when the size changes, so all
 * callers share them. ComputeMagnitudeSpectrum windows the input, runs InPlaceFFT, takes
 * magnitudes up to the middle bin, mirrors them into the upper half and scales everything by
 * 2/size.
 */
using System;

namespace StageSimWASAPI
{
    public static class FFTProvider
    {
        private static float[] _hamming = Array.Empty<float>();
        private static int _hammingSize;

        public static void ComputeMagnitudeSpectrum(float[] input, float[] output, int size)
        {
            // Sizes that are not a power of two return at once and leave output unchanged; input
            // and output must each hold at least size elements.
            if (size <= 0 || (size & (size - 1)) != 0) return;
            EnsureHamming(size);

            // Temporary buffers for real/imaginary parts
            if (_fftRe.Length != size)
            {
                _fftRe = new float[size];
                _fftIm = new float[size];
            }

            float[] re = _fftRe;
            float[] im = _fftIm;

            for (int i = 0; i < size; i++)
            {
                re[i] = input[i] * _hamming[i];
                im[i] = 0;
            }

            InPlaceFFT(re, im, size);

            // For real input the upper bins mirror the lower ones; with size 8, bins 0 to 4 are
            // computed, then output[5] copies output[3] and output[7] copies output[1].
            int half = size / 2;
            for (int i = 0; i <= half; i++)
            {
                output[i] = (float)Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
            }
            for (int i = half + 1; i < size; i++)
            {
                output[i] = output[size - i];
            }

            // Scaling
            float scalar = 2.0f / size;
            for (int i = 0; i < size; i++)
            {
                output[i] *= scalar;
            }
        }

        private static void EnsureHamming(int size)
        {
            if (_hamming == null || _hammingSize != size)
            {
                _hamming = new float[size];
                _hammingSize = size;
                for (int i = 0; i < size; i++)
                {
                    _hamming[i] = (float)(0.54 - 0.46 * Math.Cos(2.0 * Math.PI * i / (size - 1)));
                }
            }
        }

        private static void InPlaceFFT(float[] re, float[] im, int n)
        {
            // Bit-reversal permutation
            int j = 0;
            // Reorders into bit-reversed index order so the butterflies can work in place; for n =
            // 8, index 1 (001) swaps with 4 (100). Swapping only when i < j handles each pair
            // once.
            for (int i = 0; i < n - 1; i++)
            {
                if (i < j)
                {
                    float t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
                int k = n >> 1;
                while (k <= j) { j -= k; k >>= 1; }
                j += k;
            }

            // Each pass merges pairs of blocks into blocks of length len, doubling len until it
            // reaches n.
            for (int len = 2; len <= n; len <<= 1)
            {
                float angle = (float)(-2.0 * Math.PI / len);
                float wlenRe = (float)Math.Cos(angle);
                float wlenIm = (float)Math.Sin(angle);
                int half = len >> 1;
                for (int i = 0; i < n; i += len)
                {
                    float wRe = 1.0f;
                    float wIm = 0.0f;
                    for (int k = 0; k < half; k++)
                    {
                        int u = i + k;
                        int v = i + k + half;
                        float vRe = wRe * re[v] - wIm * im[v];
                        float vIm = wRe * im[v] + wIm * re[v];
                        re[v] = re[u] - vRe;
                        im[v] = im[u] - vIm;
                        re[u] += vRe;
                        im[u] += vIm;

                        // The twiddle factor advances by complex multiplication with the per-pass
                        // root instead of calling Cos and Sin for every k.
                        float newWRe = wRe * wlenRe - wIm * wlenIm;
                        wIm = wRe * wlenIm + wIm * wlenRe;
                        wRe = newWRe;
                    }
                }
            }
        }

        private static float[] _fftRe = Array.Empty<float>();
        private static float[] _fftIm = Array.Empty<float>();
    }
}
