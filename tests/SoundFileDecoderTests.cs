/*
 * Tests SoundFileDecoder, PCMData and Program.Main against real plugin libraries in the decoder
 * folder beside the entry assembly. Helpers write their inputs to fixed names in the temp folder:
 * a plain text file and 16-bit PCM WAV files built byte by byte. The private fields Plugins and
 * CurrentPlugin are read through reflection to check what was loaded and what TestFile chose.
 * Library copies placed in the decoder folder stay there, so every decoder built later loads them
 * too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using LyricsTTE;
using Xunit;

namespace Tests
{
    // One class, so the tests that read the decoder folder run one after another.
    public class SoundFileDecoderTests
    {
        static readonly String Dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// Written once and shared as the file that no plugin accepts.
        /// </summary>
        static readonly String TextFile = Write("notes.txt", Encoding.ASCII.GetBytes("not a sound file"));

        static String Write(String name, byte[] bytes)
        {
            // Fixed names mean a later call with the same name overwrites the earlier file.
            String path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // A 16-bit PCM WAV of the given samples.
        static String WriteWav(String name, int rate, short channels, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size excludes the 8 bytes of "RIFF" and this field, so the 44-byte header
            // counts 36; 40 sample bytes give 76.
            w.Write(36 + data.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write(channels);
            w.Write(rate);
            // Byte rate, e.g. 44100 Hz stereo: 44100 * 2 * 2 = 176400; the next field is bytes per
            // frame, 4 for stereo.
            w.Write(rate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data.Length);
            w.Write(data);
            return Write(name, s.ToArray());
        }

        static byte[] Samples(int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
                data[i] = (byte)(i * 7);
            return data;
        }

        static object Field(SoundFileDecoder decoder, String name)
        {
            // GetField gives null for a renamed field, so a rename fails here with an exception.
            return typeof(SoundFileDecoder).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(decoder);
        }

        [Fact]
        public void LoadsDllPluginsInAnyCaseAndSkipsTheRest()
        {
            String plugin = Path.Combine(Dir, "decoder", "sndfile.dll");
            String[,] copies = {
                { plugin, "Copy.DLL" },
                { plugin, "copy.so" },
                { Path.Combine(Dir, "libkernel32.so"), "noexports.dll" },
            };
            // Copied only once: a library that another test still has loaded must not be
            // overwritten.
            for (int i = 0; i < copies.GetLength(0); i++)
                if (!File.Exists(Path.Combine(Dir, "decoder", copies[i, 1])))
                    File.Copy(copies[i, 0], Path.Combine(Dir, "decoder", copies[i, 1]));
            // A .dll name whose content is not a library.
            File.WriteAllText(Path.Combine(Dir, "decoder", "broken.dll"), "not a library");

            SoundFileDecoder decoder = new SoundFileDecoder();

            // Two loaded: sndfile.dll and Copy.DLL; copy.so has the wrong extension, noexports.dll
            // lacks the plugin exports and broken.dll is not a library.
            Assert.Equal(2, ((List<DecoderPlugin>)Field(decoder, "Plugins")).Count);
            // Every plugin is asked, so a plugin kept without its exports would throw here.
            Assert.False(decoder.TestFile(TextFile));
            String wav = WriteWav("load.wav", 8000, 1, Samples(40));
            Assert.True(decoder.TestFile(wav));
            Assert.NotNull(decoder.Decode(wav));
        }

        [Fact]
        public void TestFileChoosesAPluginOnlyForAcceptedFiles()
        {
            SoundFileDecoder decoder = new SoundFileDecoder();
            Assert.True(decoder.TestFile(WriteWav("test.wav", 8000, 1, Samples(40))));
            Assert.NotNull(Field(decoder, "CurrentPlugin"));
            Assert.False(decoder.TestFile(TextFile));
            // A rejected file clears the plugin that the earlier accepted file set.
            Assert.Null(Field(decoder, "CurrentPlugin"));
        }

        [Fact]
        public void DecodeGivesTheFormatAndSamples()
        {
            // 128 bytes of 16-bit stereo at 4 bytes per frame give 32 frames.
            byte[] data = Samples(32 * 4);
            String wav = WriteWav("stereo.wav", 44100, 2, data);
            SoundFileDecoder decoder = new SoundFileDecoder();
            Assert.True(decoder.TestFile(wav));

            PCMData pcm = decoder.Decode(wav);

            Assert.Equal(44100u, pcm.frequency);
            Assert.Equal(16, pcm.bit);
            Assert.Equal(2, pcm.channel);
            Assert.Equal(32, pcm.sampleLength);
            Assert.Equal(data, pcm.data);
            // With no plugin chosen, Decode tries every plugin.
            Assert.False(decoder.TestFile(TextFile));
            Assert.Equal(data, decoder.Decode(wav).data);
        }

        [Fact]
        public void DecodeIsNullWhenNoPluginOpensTheFile()
        {
            String wav = WriteWav("gone.wav", 8000, 1, Samples(40));
            SoundFileDecoder decoder = new SoundFileDecoder();
            Assert.True(decoder.TestFile(wav));
            // The plugin stays chosen but can no longer open the file.
            File.Delete(wav);
            Assert.Null(decoder.Decode(wav));
        }

        [Fact]
        public void MainPrintsALinePerFile()
        {
            // 100 bytes of 16-bit mono give 50 frames.
            String wav = WriteWav("main.wav", 22050, 1, Samples(50 * 2));
            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.Main(new String[] { wav, TextFile });
            }
            finally
            {
                // Restored in finally so a throwing Main does not leave later output captured.
                Console.SetOut(stdout);
            }
            Assert.Equal(
                wav + ": 22050 Hz, 16 bits, 1 channels, 50 frames" + Environment.NewLine +
                TextFile + ": no decoder plugin accepts this file" + Environment.NewLine,
                output.ToString());
        }

        [Fact]
        public void SampleSizeRoundsBitsUpToWholeBytesPerChannel()
        {
            // Bits round up to whole bytes, then multiply by channels: 24 bits is 3 bytes, times 2
            // is 6; 12 bits is 2 bytes, times 1 is 2.
            Assert.Equal(6, new PCMData { bit = 24, channel = 2 }.sample_size);
            Assert.Equal(2, new PCMData { bit = 12, channel = 1 }.sample_size);
        }
    }
}
