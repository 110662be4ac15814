// Stand-in for the pieces of the WORLD speech analysis library that Module1 calls but that no
// registry serves. Dio, WORLD's F0 estimator, is the one a job reaches: it hands each frame to
// NWaves' YIN pitch estimator. The FFT and refinement helpers that no job reaches are not part of
// this stand-in and throw when called.
using System;
using NWaves.Features;

internal partial class Module1
{
    // The randn state, starting at the seed that randn_reseed restores.
    internal static uint randn_x = 123456789u;

    internal static uint randn_y = 362436069u;

    internal static uint randn_z = 521288629u;

    internal static uint randn_w = 88675123u;

    internal unsafe static void cftfsub(int n, double* a, int* ip, int nw, double* w)
    {
        throw new NotSupportedException("cftfsub is not part of the WORLD stand-in.");
    }

    internal unsafe static void cftbsub(int n, double* a, int* ip, int nw, double* w)
    {
        throw new NotSupportedException("cftbsub is not part of the WORLD stand-in.");
    }

    internal unsafe static double FixF0(double* power_spectrum, double* numerator_i, int fft_size, int fs, double initial_f0, int number_of_harmonics)
    {
        throw new NotSupportedException("FixF0 is not part of the WORLD stand-in.");
    }

    /// <summary>
    /// Fills GetSamplesForDIO(fs, x_length, frame_period) frames: each frame's time in seconds and
    /// the F0 of the window centred on it, 0 where YIN finds no period (unvoiced).
    /// </summary>
    internal unsafe static void Dio(double* x, int x_length, int fs, double frame_period, double* temporal_positions, double* f0)
    {
        float[] samples = new float[x_length];
        for (int i = 0; i < x_length; i++)
        {
            samples[i] = (float)x[i];
        }
        int half = fs / 40;
        int f0_length = GetSamplesForDIO(fs, x_length, frame_period);
        for (int i = 0; i < f0_length; i++)
        {
            temporal_positions[i] = i * frame_period / 1000.0;
            int center = matlab_round(temporal_positions[i] * fs);
            int start = MyMaxInt(center - half, 0);
            int end = MyMinInt(center + half, x_length - 1);
            f0[i] = end - start < 2 * half ? 0.0 : Pitch.FromYin(samples, fs, start, end, 71.0f, 800.0f);
        }
    }
}
