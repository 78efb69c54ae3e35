using CALBEREL.Atlas.Log;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// Audio and settings-string helpers for the team module. These methods do not let conversion
    /// or parsing exceptions escape; failures are logged or reported through out parameters.
    /// </summary>
    public static class CCHelper
    {
        /// <summary>
        /// Extracts a <see cref="ConcurrentDictionary{TKey, TValue}"/> from encoded string.
        /// </summary>
        /// <param name="a_keyValueString">the <see cref="ConcurrentDictionary{TKey, TValue}"/> as encoded string.</param>
        /// <param name="a_dictionary">the <see cref="ConcurrentDictionary{TKey, TValue}"/> result.</param>
        /// <param name="a_errorMessage">object with exception information, only set in case an exception is thrown and 'false' is returned</param>
        /// <returns><c>true</c>, if 'a_dictionary' could be generated from 'a_keyValueString', otherwise <c>false.</c></returns>
        public static bool TryGetDictionaryFromString(string a_keyValueString, out ConcurrentDictionary<string, string> a_dictionary, out string a_errorMessage)
        {
            //INIT
            a_dictionary = null;
            a_errorMessage = "";

            //PARSE STRING
            try
            {
                // For null or empty input the method returns false and a_dictionary stays null.
                if (!string.IsNullOrEmpty(a_keyValueString))
                {
                    // RemoveEmptyEntries tolerates doubled and trailing separators. For example,
                    // "a=1;;b=2;" gives two entries.
                    string[] items = a_keyValueString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string item in items)
                    {
                        // This splits on every '=', so a value that contains '=' gives more than
                        // two parts and the whole string is rejected. For example, "a=b=c" gives 3
                        // parts.
                        string[] keyValuePair = item.Split('=');

                        // A lone key such as "a" (1 part) is rejected as well. Empty keys or
                        // values pass: "=1" gives key "" with value "1".
                        if (keyValuePair.Count() == 2)
                        {
                            // The dictionary is created on the first valid pair; a string made only
                            // of ';' (e.g. ";;") gets an empty one below.
                            if (null == a_dictionary)
                            {
                                a_dictionary = new ConcurrentDictionary<string, string>();
                            }

                            // A duplicate key rejects the whole string, but a_dictionary keeps the
                            // entries added before it.
                            if (!a_dictionary.TryAdd(keyValuePair[0], keyValuePair[1]))
                            {
                                a_errorMessage = "Invalid 'a_keyValueString':" + a_keyValueString;
                                return false;
                            }
                        }
                        else
                        {
                            a_errorMessage = "Invalid 'a_keyValueString':" + a_keyValueString;
                            return false;
                        }
                    }

                    a_dictionary = a_dictionary ?? new ConcurrentDictionary<string, string>();
                    return true;
                }
                else
                {
                    a_errorMessage = "'a_keyValueString' may not be null or empty!";
                    return false;
                }
            }
            catch (Exception e)
            {
                a_errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Encodes a <see cref="ConcurrentDictionary{TKey, TValue}"/> in a <see cref="string"/>.
        /// </summary>
        /// <param name="a_dictionary">the <see cref="ConcurrentDictionary{TKey, TValue}"/> to encode.</param>
        /// <param name="a_string"> The result from the encoding.</param>
        /// <param name="a_errorMessage">object with exception information, only set in case an exception is thrown and 'false' is returned</param>
        /// <returns><c>true</c>if all dictionary items are encoded in 'a_string', otherwise <c>false.</c></returns>
        public static bool TryGetStringFromDictionary(ConcurrentDictionary<string, string> a_dictionary, out string a_string, out string a_errorMessage)
        {
            a_string = null;
            a_errorMessage = "";
            try
            {
                if (null == a_dictionary || a_dictionary.IsEmpty)
                {
                    a_errorMessage = "'a_dictionary' may not be null or empty!";
                    return false;
                }

                // Aggregate without a seed throws on an empty sequence, so the empty check above
                // must stay before this line. The pair order follows dictionary enumeration, not
                // insertion. Keys and values are written as they are, so reading the string back
                // with TryGetDictionaryFromString only works when they contain neither ';' nor
                // '='.
                a_string = a_dictionary.Select(x => x.Key + "=" + x.Value).Aggregate((s1, s2) => s1 + ";" + s2);
                return true;
            }
            catch (Exception e)
            {
                a_errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// This returns the input bytes unchanged when the WAV is already 8000 Hz, mono, 8 or 16
        /// bit, or when conversion fails. Otherwise it returns an 8000 Hz, 8 bit, mono WAV.
        /// </summary>
        public static byte[] Convert2wav(byte[] a_data, string a_name)
        {
            byte[] _res = a_data;

            if (CCHelper.FileMaybeWAV(_res))
            {
                try
                {
                    using (var ms = new MemoryStream(_res))
                    using (var reader = new WaveFileReader(ms))
                    {
                        var wavFormatSource = reader.WaveFormat;
                        // 16 bit mono at 8000 Hz is accepted as it is and is not reduced to 8 bit.
                        if (8000 != wavFormatSource.SampleRate
                            || ((16 != wavFormatSource.BitsPerSample) && (8 != wavFormatSource.BitsPerSample))
                            || (1 != wavFormatSource.Channels))
                        {

                            Log.Config.INFO(() => string.Format("Trying to convert from wav {0}{1}{2} to wav 8000.8.1-{3}", wavFormatSource.SampleRate, wavFormatSource.BitsPerSample, wavFormatSource.Channels, a_name));

                            // The target format is 8000 Hz, 8 bits per sample, 1 channel.
                            var wavFormatDest = new WaveFormat(8000, 8, 1);
                            // MediaFoundationResampler relies on Windows Media Foundation being
                            // available on the server.
                            using (var resampler = new MediaFoundationResampler(reader, wavFormatDest))
                            using (var ms1 = new MemoryStream())
                            {
                                WaveFileWriter.WriteWavFileToStream(ms1, resampler);
                                _res = ms1.ToArray();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Config.ERROR(() => "Failed to convert sound bitrate " + a_name + " - " + e.Message);
                }
            }
            else
            {
                // Any content not detected as WAV is always tried as MP3. The check here only
                // decides whether a warning is logged first.
                if (!CCHelper.FileMaybeMP3(_res))
                {
                    Log.Config.WARNING(() => "Trying to convert from mp3 (with unknown header) to wav " + a_name);
                }

                //we do not have a wav file, but we can try to convert from mp3 - if we fail
                //nothing goes wrong, but it is very likely that everything will fail afterwards
                try
                {
                    //UPLOADED CONTENT MIGHT BE MP3
                    using (var ms = new MemoryStream(_res))
                    using (var reader = new Mp3FileReader(ms))
                    {
                        var wavFormatDest = new WaveFormat(8000, 8, 1);
                        using (var resampler = new MediaFoundationResampler(reader, wavFormatDest))
                        using (var ms1 = new MemoryStream())
                        {
                            WaveFileWriter.WriteWavFileToStream(ms1, resampler);
                            _res = ms1.ToArray();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Config.ERROR(() => "Failed to convert sound from mp3 to wav " + a_name + " - " + e.Message);
                }
            }

            // After a logged failure in either branch this is still the original input.
            return _res;
        }

        internal static bool FileMaybeMP3(byte[] a_content)
        {
            return CALBEREL.Atlas.IO.ATMimeType.GetMimeType(a_content).Equals("audio/mpeg");
        }

        internal static bool FileMaybeWAV(byte[] a_content)
        {
            return CALBEREL.Atlas.IO.ATMimeType.GetMimeType(a_content).Equals("audio/wav");
        }

        /// <summary>
        /// Returns a zero TimeSpan when the content is not detected as WAV or cannot be read.
        /// </summary>
        internal static TimeSpan WavTotalTime(byte[] a_content)
        {
            var ret = new TimeSpan(0);
            // Detection goes by content type, not by a file name.
            if (CCHelper.FileMaybeWAV(a_content))
            {
                try
                {
                    using (var ms = new MemoryStream(a_content))
                    using (var reader = new WaveFileReader(ms))
                    {
                        ret = reader.TotalTime;
                    }
                }
                catch (Exception e)
                {
                    Log.Config.ERROR(() => "Failed to read total time - " + e.Message);
                }
            }
            else
            {
                Log.Config.WARNING(() => "Given file content is not in WAV format");
            }

            return ret;
        }
    }
}
