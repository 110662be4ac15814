using System;

namespace Speech
{
    public partial class Analysis
    {
        /// <summary>
        /// Copies the 16-bit samples to native memory, scaled to [−1, 1), and fills @params with
        /// the F0 contour of 5 ms frames.
        /// </summary>
        internal static unsafe Analysis Create(short[] data, int fs)
        {
            Analysis analysis = new Analysis();
            analysis.samples_length = data.Length;
            analysis.samples = (double*)Module1.AllocateNative((ulong)data.Length * sizeof(double));
            for (int i = 0; i < data.Length; i++)
            {
                analysis.samples[i] = data[i] / 32768.0;
            }
            Params* p = (Params*)Module1.AllocateNative((ulong)sizeof(Params));
            p->fs = fs;
            p->frame_period = 5.0;
            p->f0_length = Module1.GetSamplesForDIO(fs, data.Length, p->frame_period);
            p->time_axis = (double*)Module1.AllocateNative((ulong)p->f0_length * sizeof(double));
            p->f0 = (double*)Module1.AllocateNative((ulong)p->f0_length * sizeof(double));
            Module1.Dio(analysis.samples, data.Length, fs, p->frame_period, p->time_axis, p->f0);
            analysis.@params = p;
            return analysis;
        }

        /// <summary>
        /// The F0 of the frames from offset to offset + span (seconds), 0 where unvoiced.
        /// </summary>
        internal unsafe double[] F0(double offset, double span)
        {
            int first = (int)Math.Ceiling(offset * 1000.0 / @params->frame_period);
            int last = Math.Min((int)((offset + span) * 1000.0 / @params->frame_period), @params->f0_length);
            double[] f0 = new double[Math.Max(last - first, 0)];
            for (int i = 0; i < f0.Length; i++)
            {
                f0[i] = @params->f0[first + i];
            }
            return f0;
        }

        /// <summary>
        /// The RMS of the samples from offset to offset + span (seconds) over the RMS of all
        /// samples, so 1.0 is the average loudness. An empty span or silence gives 0.
        /// </summary>
        internal unsafe double Volume(double offset, double span)
        {
            int first = Math.Min((int)(offset * @params->fs), samples_length);
            int last = Math.Min((int)((offset + span) * @params->fs), samples_length);
            double all = Rms(0, samples_length);
            return all == 0.0 ? 0.0 : Rms(first, last) / all;
        }

        private unsafe double Rms(int first, int last)
        {
            double sum = 0.0;
            for (int i = first; i < last; i++)
            {
                sum += samples[i] * samples[i];
            }
            return last > first ? Math.Sqrt(sum / (last - first)) : 0.0;
        }

        // samples と @params を解放する
        private unsafe void ReleaseNative()
        {
            Module1.FreeNative(samples);
            samples = null;
            if (@params != null)
            {
                Module1.FreeNative(@params->time_axis);
                Module1.FreeNative(@params->f0);
                Module1.FreeNative(@params);
                @params = null;
            }
        }
    }
}
