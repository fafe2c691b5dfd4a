/*
 * Prints one line per file named on the command line: each file is tested first, then decoded only
 * if it was accepted, and the line reports the format and frame count or the reason it failed.
 */
using System;

namespace LyricsTTE
{
    class Program
    {
        public static void Main(String[] args)
        {
            SoundFileDecoder decoder = new SoundFileDecoder();
            foreach (String filename in args)
            {
                // TestFile chooses the plugin that Decode then uses.
                if (!decoder.TestFile(filename))
                {
                    Console.WriteLine("{0}: no decoder plugin accepts this file", filename);
                    continue;
                }
                PCMData pcm = decoder.Decode(filename);
                // Null here means the file passed TestFile but could not be decoded, for example
                // because it was deleted in between.
                if (pcm == null)
                    Console.WriteLine("{0}: decoding failed", filename);
                else
                    Console.WriteLine("{0}: {1} Hz, {2} bits, {3} channels, {4} frames",
                        filename, pcm.frequency, pcm.bit, pcm.channel, pcm.sampleLength);
            }
        }
    }
}
