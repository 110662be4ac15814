/*
 * Computes averaging statistics over double arrays, skipping zero entries. It also owns native
 * sample and parameter storage, which both Dispose and Cleanup release through ReleaseNative.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Speech
{
    public partial class Analysis : IDisposable
    {
        private unsafe double* samples;

        private int samples_length;

        private unsafe Params* @params;

        /// <summary>
        /// The constructor is private, so instances are created only from inside the class.
        /// </summary>
        private Analysis()
        {
        }

        private void Cleanup()
        {
            ReleaseNative();
        }

        /// <summary>
        /// Zeros are left out of both the sum and the count, so {0, 2, 4} gives 3, not 2. An empty
        /// or all-zero array returns 0.
        /// </summary>
        public static double Mean(double[] data)
        {
            double result = 0.0;
            int count = 0;
            for (int i = 0; i < data.Length; i++)
            {
                double value = data[i];
                if (value != 0.0)
                {
                    count++;
                    result = value + result;
                }
            }
            if (count != 0)
            {
                result /= count;
            }
            return result;
        }

        /// <summary>
        /// Only nonzero entries count, as in Mean, and both moments are population averages. For
        /// {1, 2, 6} with mean 3, squares 4, 1, 9 average 4.667 and cubes −8, −1, 27 average 6,
        /// giving 6 / 2.160³ ≈ 0.595. A zero variance skips the division.
        /// </summary>
        public static double Skewness(double[] data, double mean)
        {
            double thirdMoment;
            double variance = (thirdMoment = 0.0);
            int count = 0;
            for (int i = 0; i < data.Length; i++)
            {
                double value = data[i];
                if (value != 0.0)
                {
                    count++;
                    double deviation = value - mean;
                    double squared = deviation * deviation;
                    variance = squared + variance;
                    thirdMoment = squared * deviation + thirdMoment;
                }
            }
            if (count != 0)
            {
                double total = count;
                variance /= total;
                thirdMoment /= total;
                if (variance != 0.0)
                {
                    double deviation = Math.Sqrt(variance);
                    thirdMoment /= deviation * deviation * deviation;
                }
            }
            return thirdMoment;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// After releasing, SuppressFinalize stops the runtime from finalizing this object again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
