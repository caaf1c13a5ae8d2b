// Stand-in for UnityEngine.Networking (the engine's web requests, which cannot be had here): audio
// requests for file URIs, read at once. MPEG audio is measured by walking its frames, WAV by its RIFF
// chunks; the samples themselves are not decoded.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly AudioType audioType;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType audioType) => (this.uri, this.audioType) = (uri, audioType);

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        // Reads and measures the file at once: the operation is done when it returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] data;
            string path;
            try
            {
                var address = new Uri(uri);
                path = address.IsFile ? address.LocalPath : throw new IOException("only file URIs can be read here");
                data = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                (result, error) = (Result.ConnectionError, "Cannot connect to destination host (" + e.Message + ")");
                return new UnityWebRequestAsyncOperation { isDone = true };
            }
            float length = audioType == AudioType.MPEG ? AudioFiles.MpegLength(data) : audioType == AudioType.WAV ? AudioFiles.WavLength(data) : -1f;
            if (length < 0f) (result, error) = (Result.DataProcessingError, "Unable to decode the data as " + audioType + " audio");
            else (result, clip) = (Result.Success, new AudioClip(Path.GetFileNameWithoutExtension(path), length));
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        // The decoded clip, or null when the request did not succeed.
        public static AudioClip GetContent(UnityWebRequest www) => www.result == UnityWebRequest.Result.Success ? www.clip : null;
    }

    // Audio file lengths in seconds, or -1 when the data is not of that kind.
    internal static class AudioFiles
    {
        // kbit/s by bitrate index: MPEG-1 layers I, II, III; MPEG-2/2.5 layer I; MPEG-2/2.5 layers II and III.
        private static readonly int[][] Bitrates =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };

        // Reads the MPEG audio frame header at the offset: the frame's size and duration.
        private static bool Frame(byte[] d, long at, out int bytes, out double seconds)
        {
            (bytes, seconds) = (0, 0);
            if (at < 0 || at + 4 > d.Length || d[at] != 0xFF || (d[at + 1] & 0xE0) != 0xE0) return false;
            int version = (d[at + 1] >> 3) & 3, layer = (d[at + 1] >> 1) & 3;
            int bitrateIndex = d[at + 2] >> 4, rateIndex = (d[at + 2] >> 2) & 3, padding = (d[at + 2] >> 1) & 1;
            if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) return false;
            bool mpeg1 = version == 3;
            int rate = new[] { 44100, 48000, 32000 }[rateIndex] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
            int bitrate = Bitrates[mpeg1 ? 3 - layer : layer == 3 ? 3 : 4][bitrateIndex] * 1000;
            int samples = layer == 3 ? 384 : layer == 1 && !mpeg1 ? 576 : 1152;
            bytes = layer == 3 ? (12 * bitrate / rate + padding) * 4 : samples / 8 * bitrate / rate + padding;
            seconds = (double)samples / rate;
            return true;
        }

        // Skips an ID3v2 tag; from the first frame followed by another (or the end), adds up consecutive frames.
        internal static float MpegLength(byte[] d)
        {
            long at = 0;
            if (d.Length >= 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
            {
                at = 10 + ((d[6] & 0x7F) << 21 | (d[7] & 0x7F) << 14 | (d[8] & 0x7F) << 7 | (d[9] & 0x7F)) + ((d[5] & 0x10) != 0 ? 10 : 0);
            }
            while (at + 4 <= d.Length && !(Frame(d, at, out int bytes, out _) && (at + bytes == d.Length || Frame(d, at + bytes, out _, out _))))
            {
                at++;
            }
            double total = -1;
            while (Frame(d, at, out int bytes, out double seconds) && at + bytes <= d.Length)
            {
                total = Math.Max(total, 0) + seconds;
                at += bytes;
            }
            return (float)total;
        }

        // RIFF/WAVE with fmt and data chunks: data bytes / byte rate.
        internal static float WavLength(byte[] d)
        {
            if (d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE") return -1f;
            long byteRate = 0, dataBytes = -1;
            for (long at = 12; at + 8 <= d.Length;)
            {
                long size = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)at + 4));
                if (Tag(d, at) == "fmt " && size >= 16 && at + 24 <= d.Length) byteRate = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)at + 16));
                if (Tag(d, at) == "data") dataBytes = Math.Min(size, d.Length - at - 8);
                at += 8 + size + (size & 1);
            }
            return byteRate > 0 && dataBytes >= 0 ? (float)((double)dataBytes / byteRate) : -1f;
        }

        private static string Tag(byte[] d, long at) => Encoding.ASCII.GetString(d, (int)at, 4);
    }
}
