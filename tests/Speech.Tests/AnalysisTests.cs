/*
 * Checks Analysis's F0 statistics and per-span volume and F0 against hand-worked numbers, and the
 * frame count that Dio fills.
 */
using Xunit;

namespace Speech.Tests
{
    public class AnalysisTests
    {
        [Fact]
        public void MeanSkipsUnvoicedZeros()
        {
            // Zeros mark unvoiced frames, so only 100 and 200 are averaged, and all zeros are
            // expected to give 0.
            Assert.Equal(150.0, Analysis.Mean(new[] { 0.0, 100.0, 200.0 }));
            Assert.Equal(0.0, Analysis.Mean(new[] { 0.0, 0.0 }));
        }

        [Fact]
        public void SkewnessIsThePopulationSkewOfNonzeroValues()
        {
            // The nonzero values 1, 2 and 6 deviate from the mean 3 by −2, −1 and 3, so the mean
            // cube is 6 and the variance is 14/3, and 6 / (14/3)^1.5 ≈ 0.595.
            Assert.Equal(0.595, Analysis.Skewness(new[] { 1.0, 0.0, 2.0, 6.0 }, 3.0), 3);
            Assert.Equal(0.0, Analysis.Skewness(new[] { 0.0, 0.0 }, 0.0));
        }

        [Fact]
        public void SpanVolumeAndF0FollowTheSamples()
        {
            // 200 Hz, louder in the first half second than in the second.
            short[] samples = new short[16000];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)((i < 8000 ? 8000 : 4000) * System.Math.Sin(2 * System.Math.PI * 200 * i / 16000));
            }
            using (Analysis analysis = Analysis.Create(samples, 16000))
            {
                // A sine's RMS is its amplitude over √2: 5657 in the first half, 2828 in the
                // second and 4472 overall, giving 1.265 and 0.632.
                Assert.Equal(1.265, analysis.Volume(0.0, 0.5), 2);
                Assert.Equal(0.632, analysis.Volume(0.5, 0.5), 2);
                double[] f0 = analysis.F0(0.1, 0.3);
                // With 5 ms frames, 0.1 s gives first frame 20 and 0.4 s gives last frame 80, so
                // 60 frames.
                Assert.Equal(60, f0.Length);
                Assert.All(f0, value => Assert.InRange(value, 195.0, 205.0));
            }
        }

        [Fact]
        public void ModuleLoadsAndCountsDioFrames()
        {
            // Dio puts frame i at i × 5 ms, so one second holds frames 0 to 200.
            Assert.Equal(201, Module1.GetSamplesForDIO(16000, 16000, 5.0));
        }
    }
}
