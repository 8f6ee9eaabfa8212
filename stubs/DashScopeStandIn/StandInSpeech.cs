// Stand-in for DashScope's service, for local runs and tests: not real speech synthesis or
// recognition. Text becomes tones whose level encodes each UTF-8 byte, and such tones are read
// back into the same text.
using System.Text;
using System.Text.Json.Nodes;

namespace DashScopeStandIn;

/// <summary>Stand-in speech: 16-bit little-endian mono PCM at the requested sample rate.</summary>
public static class StandInSpeech
{
    /// <summary>Length of the tone that carries one byte.</summary>
    public const int ToneMs = 10;

    /// <summary>Silence written after each synthesized sentence.</summary>
    public const int SentenceGapMs = 500;

    /// <summary>Default silence that ends a heard sentence; shorter than the synthesis gap.</summary>
    public const int DefaultSilenceMs = 300;

    /// <summary>Samples below this magnitude count as silence.</summary>
    public const int SilenceLevel = 50;

    /// <summary>Level step between byte values: byte b is a square wave of amplitude (b + 1) * LevelStep.</summary>
    public const int LevelStep = 100;

    private static readonly char[] Terminators = ['。', '！', '？', '.', '!', '?', '\n'];

    /// <summary>Splits text into sentences, each ending at a terminator; the tail may be incomplete.</summary>
    public static List<string> SplitSentences(string text, out string rest)
    {
        var sentences = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (Array.IndexOf(Terminators, text[i]) >= 0)
            {
                string sentence = text[start..(i + 1)].Trim();
                if (sentence.Length > 0)
                {
                    sentences.Add(sentence);
                }
                start = i + 1;
            }
        }
        rest = text[start..];
        return sentences;
    }

    /// <summary>Synthesizes one sentence: a tone per UTF-8 byte, then the sentence gap.</summary>
    public static byte[] Synthesize(string sentence, int sampleRate)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(sentence);
        int toneSamples = sampleRate * ToneMs / 1000;
        int gapSamples = sampleRate * SentenceGapMs / 1000;
        var pcm = new byte[(bytes.Length * toneSamples + gapSamples) * 2];
        int index = 0;
        foreach (byte b in bytes)
        {
            short level = (short)((b + 1) * LevelStep);
            for (int i = 0; i < toneSamples; i++, index++)
            {
                BitConverter.TryWriteBytes(pcm.AsSpan(index * 2), i % 2 == 0 ? level : (short)-level);
            }
        }
        return pcm;
    }

    /// <summary>Length in milliseconds of PCM bytes at the given rate.</summary>
    public static long DurationMs(long pcmBytes, int sampleRate) => pcmBytes / 2 * 1000 / sampleRate;

    /// <summary>RIFF header for PCM data of the given length.</summary>
    public static byte[] WavHeader(int sampleRate, int dataLength, int channels = 1)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray());
        w.Write(36 + dataLength);
        w.Write("WAVEfmt "u8.ToArray());
        w.Write(16);
        w.Write((short)1);
        w.Write((short)channels);
        w.Write(sampleRate);
        w.Write(sampleRate * channels * 2);
        w.Write((short)(channels * 2));
        w.Write((short)16);
        w.Write("data"u8.ToArray());
        w.Write(dataLength);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a RIFF header: the sample rate, the channel count and the offset of the data. Returns
    /// false when the bytes are not a complete WAV header.
    /// </summary>
    public static bool TryReadWav(byte[] data, out int sampleRate, out int channels, out int dataOffset)
    {
        sampleRate = 0;
        channels = 0;
        dataOffset = 0;
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
        {
            return false;
        }
        int pos = 12;
        while (pos + 8 <= data.Length)
        {
            string id = Encoding.ASCII.GetString(data, pos, 4);
            int size = BitConverter.ToInt32(data, pos + 4);
            if (id == "fmt " && pos + 16 <= data.Length)
            {
                channels = BitConverter.ToInt16(data, pos + 10);
                sampleRate = BitConverter.ToInt32(data, pos + 12);
            }
            else if (id == "data")
            {
                dataOffset = pos + 8;
                return sampleRate > 0;
            }
            pos += 8 + size;
        }
        return false;
    }

    /// <summary>Keeps one channel of interleaved 16-bit PCM.</summary>
    public static byte[] PickChannel(byte[] pcm, int channels, int channel)
    {
        if (channels <= 1)
        {
            return pcm;
        }
        int frames = pcm.Length / (2 * channels);
        var mono = new byte[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            mono[i * 2] = pcm[(i * channels + channel) * 2];
            mono[i * 2 + 1] = pcm[(i * channels + channel) * 2 + 1];
        }
        return mono;
    }

    /// <summary>The words of the sentences as JSON, their times shifted by the offset.</summary>
    public static JsonArray WordsJson(List<HeardSentence> sentences, long offsetMs = 0) =>
        new(sentences.SelectMany(s => s.Words).Select(w => (JsonNode)new JsonObject
        {
            ["begin_time"] = w.BeginMs + offsetMs,
            ["end_time"] = w.EndMs + offsetMs,
            ["text"] = w.Text,
            ["punctuation"] = string.Empty,
        }).ToArray());

    /// <summary>Hears a whole recording: every sentence in it, the last one closed at the end.</summary>
    public static List<HeardSentence> Recognize(byte[] pcm, int sampleRate, int silenceMs = DefaultSilenceMs)
    {
        var listener = new SpeechListener(sampleRate, silenceMs);
        var sentences = new List<HeardSentence>();
        foreach (var e in listener.Feed(pcm).Concat(listener.Flush()))
        {
            if (e.Kind == HeardKind.End)
            {
                sentences.Add(e.Sentence);
            }
        }
        return sentences;
    }
}

/// <summary>A word of a heard sentence, with its times in the audio.</summary>
public sealed record HeardWord(string Text, long BeginMs, long EndMs);

/// <summary>A heard sentence; EndMs is null while it is still open.</summary>
public sealed record HeardSentence(int Index, string Text, long BeginMs, long? EndMs, List<HeardWord> Words);

public enum HeardKind
{
    Begin,
    Partial,
    End,
}

/// <summary>What the listener heard after a piece of audio.</summary>
public sealed record HeardEvent(HeardKind Kind, HeardSentence Sentence);

/// <summary>
/// Hears stand-in speech as it arrives. A sentence starts at the first loud sample and ends after
/// a silence of the threshold; its text is read from the tones, one byte per tone. Audio that is
/// not stand-in speech still splits into sentences by silence.
/// </summary>
public sealed class SpeechListener(int sampleRate, int silenceMs)
{
    private readonly int _toneSamples = Math.Max(1, sampleRate * StandInSpeech.ToneMs / 1000);
    private readonly int _silenceSamples = Math.Max(1, sampleRate * silenceMs / 1000);
    private readonly List<short> _voiced = [];
    private byte _odd;
    private bool _hasOdd;
    private long _position;
    private long _start;
    private long _lastLoud;
    private bool _inSentence;
    private int _index;
    private string _partial = string.Empty;

    /// <summary>Samples heard so far.</summary>
    public long Position => _position;

    /// <summary>Milliseconds of audio heard so far.</summary>
    public long PositionMs => _position * 1000 / sampleRate;

    /// <summary>Feeds PCM bytes; returns the sentence begins, growths and ends they caused.</summary>
    public List<HeardEvent> Feed(ReadOnlySpan<byte> pcm)
    {
        var events = new List<HeardEvent>();
        int i = 0;
        if (_hasOdd && pcm.Length > 0)
        {
            Hear((short)(_odd | (pcm[0] << 8)), events);
            _hasOdd = false;
            i = 1;
        }
        for (; i + 1 < pcm.Length; i += 2)
        {
            Hear((short)(pcm[i] | (pcm[i + 1] << 8)), events);
        }
        if (i < pcm.Length)
        {
            _odd = pcm[i];
            _hasOdd = true;
        }
        return events;
    }

    /// <summary>Ends the open sentence, if any, at the last loud sample.</summary>
    public List<HeardEvent> Flush()
    {
        var events = new List<HeardEvent>();
        if (_inSentence)
        {
            Close(events);
        }
        return events;
    }

    private void Hear(short sample, List<HeardEvent> events)
    {
        bool loud = Math.Abs((int)sample) >= StandInSpeech.SilenceLevel;
        if (loud)
        {
            if (!_inSentence)
            {
                _inSentence = true;
                _start = _position;
                _voiced.Clear();
                _partial = string.Empty;
                events.Add(new HeardEvent(HeardKind.Begin, new HeardSentence(_index, string.Empty, Ms(_start), null, [])));
            }
            // Silence inside a sentence is kept, so the tones stay aligned to the sentence start.
            while (_start + _voiced.Count < _position)
            {
                _voiced.Add(0);
            }
            _voiced.Add(sample);
            _lastLoud = _position;
            if (_voiced.Count % _toneSamples == 0)
            {
                // Each whole tone may complete a character: the open sentence has grown.
                var open = Current(null);
                if (open.Text.Length > 0 && open.Text != _partial)
                {
                    _partial = open.Text;
                    events.Add(new HeardEvent(HeardKind.Partial, open));
                }
            }
        }
        _position++;
        if (_inSentence && !loud && _position - _lastLoud - 1 >= _silenceSamples)
        {
            Close(events);
        }
    }

    private void Close(List<HeardEvent> events)
    {
        events.Add(new HeardEvent(HeardKind.End, Current(Ms(_lastLoud + 1))));
        _inSentence = false;
        _index++;
    }

    private long Ms(long samples) => samples * 1000 / sampleRate;

    /// <summary>Reads the sentence so far: each whole tone is a byte; whole characters become text.</summary>
    private HeardSentence Current(long? endMs)
    {
        int tones = _voiced.Count / _toneSamples;
        var bytes = new List<byte>(tones);
        bool speech = true;
        for (int t = 0; t < tones && speech; t++)
        {
            int level = Math.Abs((int)_voiced[t * _toneSamples]);
            for (int s = 0; s < _toneSamples && speech; s++)
            {
                speech = Math.Abs((int)_voiced[t * _toneSamples + s]) == level;
            }
            speech &= level % StandInSpeech.LevelStep == 0 && level / StandInSpeech.LevelStep is >= 1 and <= 256;
            bytes.Add((byte)(level / StandInSpeech.LevelStep - 1));
        }
        long beginMs = Ms(_start);
        if (!speech)
        {
            // Not stand-in speech: the sentence is named by its length alone.
            long lengthMs = Ms(_voiced.Count);
            string noise = endMs is null ? string.Empty : $"<speech {lengthMs} ms>";
            return new HeardSentence(_index, noise, beginMs, endMs,
                noise.Length == 0 ? [] : [new HeardWord(noise, beginMs, beginMs + lengthMs)]);
        }
        // A character whose bytes are not all heard yet waits for the next tones.
        int complete = bytes.Count;
        while (complete > 0 && !IsComplete(bytes, complete))
        {
            complete--;
        }
        string text = Encoding.UTF8.GetString(bytes.GetRange(0, complete).ToArray());
        return new HeardSentence(_index, text, beginMs, endMs, Words(text, beginMs));
    }

    private static bool IsComplete(List<byte> bytes, int count)
    {
        // Walks back to the lead byte of the last character and checks that all its bytes are in.
        int lead = count - 1;
        while (lead > 0 && (bytes[lead] & 0xC0) == 0x80)
        {
            lead--;
        }
        byte b = bytes[lead];
        int length = b < 0x80 ? 1 : b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : b >= 0xC0 ? 2 : 1;
        return count - lead >= length;
    }

    /// <summary>Words are runs without spaces; text without spaces has a word per character.</summary>
    private static List<HeardWord> Words(string text, long beginMs)
    {
        var words = new List<HeardWord>();
        bool spaced = text.Contains(' ');
        int byteOffset = 0;
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == ' ')
            {
                byteOffset++;
                i++;
                continue;
            }
            int end = i + (char.IsSurrogate(text[i]) ? 2 : 1);
            if (spaced)
            {
                end = text.IndexOf(' ', i);
                end = end < 0 ? text.Length : end;
            }
            string word = text[i..end];
            int length = Encoding.UTF8.GetByteCount(word);
            words.Add(new HeardWord(word, beginMs + (long)byteOffset * StandInSpeech.ToneMs,
                beginMs + (long)(byteOffset + length) * StandInSpeech.ToneMs));
            byteOffset += length;
            i = end;
        }
        return words;
    }
}
