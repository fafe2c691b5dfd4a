/*
 * Chooses among native decoder plugins to turn a sound file into PCMData. The constructor loads
 * each valid DLL from a decoder folder next to the entry assembly. TestFile remembers the first
 * plugin that accepts a file, and Decode tries that plugin first before scanning the rest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace LyricsTTE
{
    class SoundFileDecoder
    {
        List<DecoderPlugin> Plugins = new List<DecoderPlugin>();
        DecoderPlugin CurrentPlugin = null;

        public SoundFileDecoder()
        {
            // デコーダープラグインをロードしておく
            Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            string filename = asm.Location;
            string basedir = Path.GetDirectoryName(filename);
            // Directory.GetFiles throws if the decoder folder does not exist, so it must be
            // present beside the executable.
            String[] plugindlls = Directory.GetFiles(string.Format("{0}\\decoder", basedir));
            foreach (String c in plugindlls)
            {
                String ext = Path.GetExtension(c);
                if (ext.ToLower() != ".dll")
                    continue;
                DecoderPlugin plugin = new DecoderPlugin(c);
                if (plugin.IsInvalid)
                    continue;
                Plugins.Add(plugin);
            }
        }

        public bool TestFile(String filename)
        {
            if (Plugins == null)
                return false;

            CurrentPlugin = null;
            foreach (DecoderPlugin plugin in Plugins)
            {
                // The first plugin in load order that accepts the file wins; a miss leaves none
                // selected.
                if (plugin.dTestFile.Invoke(filename))
                {
                    CurrentPlugin = plugin;
                    return true;
                }
            }
            return false;
        }

        public PCMData Decode(String filename)
        {
            // 先ほどのプラグインで開けなかったら全プラグインからチェックをかける
            if (CurrentPlugin == null || !CurrentPlugin.dOpenFile.Invoke(filename))
            {
                CurrentPlugin = null;

                foreach (DecoderPlugin plugin in Plugins)
                {
                    if (plugin.dOpenFile.Invoke(filename))
                    {
                        CurrentPlugin = plugin;
                        break;
                    }
                }

                if (CurrentPlugin == null)
                    return null;
            }

            // 音楽ファイルを開いた
            PCMData pcm = new PCMData();

            pcm.frequency = CurrentPlugin.dGetFrequency.Invoke();
            pcm.bit = CurrentPlugin.dGetBit.Invoke();
            pcm.channel = CurrentPlugin.dGetChannel.Invoke();

            // The buffer size is samples times bytes per frame: 44100 stereo 16-bit samples need
            // 44100*4 = 176400 bytes.
            int sampleLen = CurrentPlugin.dGetSampleLength.Invoke() * pcm.sample_size;
            pcm.data = new byte[sampleLen];
            sampleLen = CurrentPlugin.dDecode.Invoke(pcm.data, sampleLen);
            // The file is closed before the result is checked, so it is closed on failure too.
            CurrentPlugin.dCloseFile.Invoke();
            if (sampleLen < 0)
                return null;
            // Converts the returned byte count back to frames: 176400 / 4 = 44100.
            pcm.sampleLength = sampleLen / pcm.sample_size;

            return pcm;
        }
    }
}
