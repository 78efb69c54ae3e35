// Stand-in for Windows' audio codecs that NAudio wraps: Media Foundation's resampler and the ACM MP3 decoder.
// These machines have neither, so the two classes that CCHelper calls are written here, under NAudio's names,
// on NAudio.Core's managed sample providers and the NLayer MP3 decoder.
using NAudio.Wave.SampleProviders;
using NLayer;
using System;
using System.IO;

namespace NAudio.Wave
{
    /// <summary>
    /// Converts a source to the asked PCM format: stereo to mono, the sample rate with the WDL resampler,
    /// then 8-bit unsigned or 16-bit samples.
    /// </summary>
    public class MediaFoundationResampler : IWaveProvider, IDisposable
    {
        private readonly ISampleProvider m_source;
        private float[] m_samples = new float[0];

        public MediaFoundationResampler(IWaveProvider a_sourceProvider, WaveFormat a_outputFormat)
        {
            ISampleProvider source = a_sourceProvider.ToSampleProvider();
            if (source.WaveFormat.Channels == 2 && a_outputFormat.Channels == 1)
            {
                source = new StereoToMonoSampleProvider(source);
            }
            if (source.WaveFormat.SampleRate != a_outputFormat.SampleRate)
            {
                source = new WdlResamplingSampleProvider(source, a_outputFormat.SampleRate);
            }
            m_source = source;
            WaveFormat = a_outputFormat;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] a_buffer, int a_offset, int a_count)
        {
            int bytesPerSample = WaveFormat.BitsPerSample / 8;
            int wanted = a_count / bytesPerSample;
            if (m_samples.Length < wanted)
            {
                m_samples = new float[wanted];
            }

            int read = m_source.Read(m_samples, 0, wanted);
            for (int i = 0; i < read; i++)
            {
                float sample = Math.Clamp(m_samples[i], -1f, 1f);
                if (bytesPerSample == 1)
                {
                    // 8-bit PCM is unsigned, silence is 128.
                    a_buffer[a_offset + i] = (byte)Math.Round(128 + sample * 127);
                }
                else
                {
                    short value = (short)Math.Round(sample * short.MaxValue);
                    a_buffer[a_offset + 2 * i] = (byte)value;
                    a_buffer[a_offset + 2 * i + 1] = (byte)(value >> 8);
                }
            }
            return read * bytesPerSample;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Decodes MPEG audio to IEEE float samples.</summary>
    public class Mp3FileReader : WaveStream
    {
        private readonly MpegFile m_mpegFile;

        public Mp3FileReader(Stream a_inputStream)
        {
            m_mpegFile = new MpegFile(a_inputStream);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(m_mpegFile.SampleRate, m_mpegFile.Channels);
        }

        public override WaveFormat WaveFormat { get; }

        // Length and Position count bytes of the decoded float samples, as NLayer does.
        public override long Length => m_mpegFile.Length;

        public override long Position
        {
            get => m_mpegFile.Position;
            set => m_mpegFile.Position = value;
        }

        public override int Read(byte[] a_buffer, int a_offset, int a_count)
        {
            return m_mpegFile.ReadSamples(a_buffer, a_offset, a_count);
        }

        protected override void Dispose(bool a_disposing)
        {
            if (a_disposing)
            {
                m_mpegFile.Dispose();
            }
            base.Dispose(a_disposing);
        }
    }
}
