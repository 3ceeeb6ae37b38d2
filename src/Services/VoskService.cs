using AudioFilter.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Vosk;

namespace AudioFilter.Services
{
    /// <summary>
    /// Speech recognition with the Vosk model kept in the models folder of the app folder.
    /// </summary>
    public class VoskService
    {
        private const string ModelName = "vosk-model-en-us-0.22";
        private const string ModelDownloadUrl = "https://alphacephei.com/vosk/models/vosk-model-en-us-0.22.zip";

        private Model? _model;

        public bool IsModelLoaded => _model != null;

        /// <summary>
        /// Loads the model, downloading and extracting it first when it is missing.
        /// </summary>
        public async Task<bool> EnsureModelAvailableAsync(IProgress<string>? progress, IProgress<double>? downloadProgress)
        {
            string modelsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models");
            string modelPath = Path.Combine(modelsDir, ModelName);
            try
            {
                // Only the folder's existence is checked, so any folder with this name counts as
                // installed and is passed straight to the loader.
                if (!Directory.Exists(modelPath))
                {
                    Directory.CreateDirectory(modelsDir);
                    string zipPath = Path.Combine(modelsDir, ModelName + ".zip");
                    await FFmpegService.DownloadFileAsync(ModelDownloadUrl, zipPath, "Downloading", progress, downloadProgress);
                    progress?.Report("Extracting speech recognition model...");
                    // Extraction runs off the calling thread; overwriteFiles lets it replace files
                    // left by an earlier, interrupted extraction.
                    await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, modelsDir, overwriteFiles: true));
                    // The archive is deleted only after a successful extraction.
                    File.Delete(zipPath);
                }

                progress?.Report("Loading speech recognition model...");
                _model = await Task.Run(() => new Model(modelPath));
                return true;
            }
            catch (Exception ex)
            {
                progress?.Report($"Speech recognition model could not be loaded: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Recognizes 16 kHz mono 16-bit PCM; word times are seconds from the start of the clip.
        /// </summary>
        public List<RecognizedWord> RecognizeWords(byte[] pcm)
        {
            // The rate passed here must match the PCM data. Call this only after
            // EnsureModelAvailableAsync has returned true.
            using var recognizer = new VoskRecognizer(_model, 16000f);
            recognizer.SetWords(true);
            // The whole clip goes in one call, so FinalResult holds every word of the clip.
            recognizer.AcceptWaveform(pcm, pcm.Length);

            var words = new List<RecognizedWord>();
            using var result = JsonDocument.Parse(recognizer.FinalResult());
            // The result has no "result" array when nothing was recognised, for example on
            // silence; the list then stays empty.
            if (!result.RootElement.TryGetProperty("result", out var items)) return words;

            foreach (var item in items.EnumerateArray())
            {
                words.Add(new RecognizedWord(
                    item.GetProperty("word").GetString() ?? string.Empty,
                    item.GetProperty("start").GetDouble(),
                    item.GetProperty("end").GetDouble(),
                    item.GetProperty("conf").GetDouble()));
            }
            return words;
        }
    }
}
