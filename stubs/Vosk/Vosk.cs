// Stand-in for the Vosk speech recognition library (not served by the package registry). It keeps
// only the members that AudioFilter calls and hands the audio to Debian's pocketsphinx
// (pocketsphinx_continuous, packages pocketsphinx and pocketsphinx-en-us) to hear the words.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Vosk;

/// <summary>
/// A speech model folder; the folder must exist.
/// </summary>
public class Model : IDisposable
{
    public Model(string modelPath)
    {
        if (!Directory.Exists(modelPath))
            throw new DirectoryNotFoundException($"Model folder not found: {modelPath}");
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Collects 16-bit mono PCM and recognizes it all when the final result is asked for.
/// </summary>
public class VoskRecognizer : IDisposable
{
    private readonly int _sampleRate;
    private readonly MemoryStream _audio = new();
    private bool _words;

    public VoskRecognizer(Model? model, float sampleRate)
    {
        _sampleRate = (int)sampleRate;
    }

    public void SetWords(bool words) => _words = words;

    public bool AcceptWaveform(byte[] data, int len)
    {
        _audio.Write(data, 0, len);
        return false;
    }

    /// <summary>
    /// Returns {"result":[{"word","start","end","conf"}],"text"}; "result" only with words on.
    /// </summary>
    public string FinalResult()
    {
        var words = Recognize();
        string text = string.Join(" ", words.Select(w => w.word));
        return _words
            ? JsonSerializer.Serialize(new { result = words, text })
            : JsonSerializer.Serialize(new { text });
    }

    private List<RecognizedWord> Recognize()
    {
        string wavPath = Path.Combine(Path.GetTempPath(), $"vosk-{Guid.NewGuid():N}.wav");
        try
        {
            WriteWav(wavPath);
            using var process = Process.Start(new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{wavPath}\" -time yes")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            var log = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            log.Wait();
            return ParseWordTimes(output);
        }
        finally
        {
            File.Delete(wavPath);
        }
    }

    /// <summary>
    /// Reads the "word start end confidence" lines, leaving out silence and noise tokens and the
    /// "(2)" marks of pronunciation variants.
    /// </summary>
    private static List<RecognizedWord> ParseWordTimes(string output)
    {
        var words = new List<RecognizedWord>();
        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double end)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double conf))
                continue;

            string word = parts[0];
            if (word is "<s>" or "</s>" or "<sil>" || word.StartsWith('[') || word.StartsWith("++")) continue;
            int variant = word.IndexOf('(');
            if (variant > 0) word = word[..variant];
            words.Add(new RecognizedWord(word, start, end, conf));
        }
        return words;
    }

    private void WriteWav(string path)
    {
        using var writer = new BinaryWriter(File.Create(path));
        int dataLength = (int)_audio.Length;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataLength);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(_sampleRate);
        writer.Write(_sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataLength);
        _audio.Position = 0;
        _audio.CopyTo(writer.BaseStream);
    }

    public void Dispose() => _audio.Dispose();

    private record RecognizedWord(string word, double start, double end, double conf);
}
