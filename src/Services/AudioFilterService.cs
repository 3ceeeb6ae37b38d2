/*
 * Finds subtitle lines that contain enabled filter words, works out when those words are spoken,
 * and drives FFmpeg to silence them. AnalyzeSubtitlesOnly and ProcessVideoAsync both walk the
 * parsed subtitle blocks in order and pick the longest matching word per block. Each writes a pair
 * of log lines and a FindingItem for that block, then overwrites the block's text so the
 * regenerated subtitle content carries the edit. ProcessVideoAsync also gets mute ranges for each
 * accepted block from ProcessMatchAsync, which uses Vosk on padded audio when a model is loaded
 * and falls back to EstimateMuteRange otherwise. BenchmarkSpeedAsync and ProcessVideo take such
 * ranges and build one FFmpeg filter graph that mutes every audio stream inside them.
 */
using AudioFilter.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AudioFilter.Services
{
    public class AudioFilterService
    {
        /// <summary>
        /// Collaborators are supplied once through the constructor and shared by every call. This
        /// class holds no other state between calls.
        /// </summary>
        private readonly FFmpegService _ffmpegService;
        private readonly VoskService _voskService;
        private readonly SubtitleProcessor _subtitleProcessor;
        private readonly FilterManager _filterManager;

        public AudioFilterService(
            FFmpegService ffmpegService,
            VoskService voskService,
            SubtitleProcessor subtitleProcessor,
            FilterManager filterManager)
        {
            _ffmpegService = ffmpegService;
            _voskService = voskService;
            _subtitleProcessor = subtitleProcessor;
            _filterManager = filterManager;
        }

        /// <summary>
        /// The \b anchors keep a filter word from matching inside a longer word, so "ass" does not
        /// hit "class". Regex.Escape makes characters such as '.' or '*' in a filter word match
        /// literally, and the match ignores case.
        /// </summary>
        private bool ContainsWholeWord(string text, string word)
        {
            string pattern = @"\b" + System.Text.RegularExpressions.Regex.Escape(word) + @"\b";
            return System.Text.RegularExpressions.Regex.IsMatch(text, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs the same matching and subtitle editing as ProcessVideoAsync but touches no audio,
        /// so every FindingItem has a null MuteRange and OutputVideoPath is only computed, never
        /// written. If no filter words are enabled, it returns an empty result without reading the
        /// subtitle file.
        /// </summary>
        public ProcessingResult AnalyzeSubtitlesOnly(string videoPath, string subtitlePath)
        {
            var result = new ProcessingResult();
            List<string> filterWords = _filterManager.GetEnabledFilterWords();

            if (filterWords.Count == 0) return result;

            List<SubtitleBlock> subtitleBlocks = _subtitleProcessor.ParseSubtitleFile(subtitlePath);
            result.Findings.Add($"Muting Log - {DateTime.Now}");
            result.Findings.Add($"Source: {subtitlePath}\n");

            int findingIndex = 1;

            foreach (var block in subtitleBlocks)
            {
                // Blank entries are skipped. When several words match, the longest wins, and
                // OrderByDescending is stable, so among equal lengths the earlier list entry wins.
                // Only this one word is passed on for removal from the block.
                string? matchWord = filterWords
                    .Where(f => !string.IsNullOrWhiteSpace(f) && ContainsWholeWord(block.Text, f))
                    .OrderByDescending(f => f.Length)
                    .FirstOrDefault();

                if (matchWord != null)
                {
                    result.Findings.Add($"[FOUND: {matchWord}] {block.Text.Trim()}");
                    result.Findings.Add($"   Time: {block.Timestamp}\n");

                    // Add to FindingItems list
                    string originalText = block.Text.Trim();
                    // The raw block text is passed here, while OriginalText is trimmed.
                    string editedText = _subtitleProcessor.RemoveFilteredWordsFromText(block.Text, matchWord);
                    result.FindingItems.Add(new FindingItem
                    {
                        Index = findingIndex++,
                        MatchedWord = matchWord,
                        OriginalText = originalText,
                        EditedText = editedText,
                        IntendedFilteredText = editedText,  // Initialize per-match intended state
                        Timestamp = block.Timestamp,
                        MuteRange = null,
                        IsAccepted = true
                    });

                    // The edit is made in place on the parsed block, which is what lets
                    // GenerateSubtitleOutput below emit the filtered subtitles without a second
                    // pass.
                    block.Text = editedText;
                }
            }

            // Generate subtitle content directly from the memory
            result.OutputSubtitleContent = _subtitleProcessor.GenerateSubtitleOutput(subtitleBlocks);

            // Generate video output path
            string ext = System.IO.Path.GetExtension(videoPath);
            // For example, "/videos/movie.mkv" becomes "/videos/movie-output.mkv". When
            // GetDirectoryName returns null, the empty string keeps Path.Combine from receiving
            // null.
            string outName = System.IO.Path.GetFileNameWithoutExtension(videoPath) + "-output" + ext;
            result.OutputVideoPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(videoPath) ?? "", outName);

            return result;
        }

        /// <summary>
        /// acceptedTimestamps narrows which matched blocks are processed and feeds the audio-size
        /// decision. isTimestampAccepted, when given, overrides that set for the per-block decision
        /// inside the loop. timestampToIndexMap supplies the match numbers shown in progress and
        /// stored in FindingItem.Index. Cancellation is checked once per subtitle block.
        /// </summary>
        public async Task<ProcessingResult> ProcessVideoAsync(
            string videoPath,
            string subtitlePath,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default,
            HashSet<string>? acceptedTimestamps = null,
            Dictionary<string, int>? timestampToIndexMap = null,
            Func<string, bool>? isTimestampAccepted = null)
        {
            var result = new ProcessingResult();
            List<string> filterWords = _filterManager.GetEnabledFilterWords();

            if (filterWords.Count == 0)
            {
                progress?.Report("No filter words enabled.");
                return result;
            }

            progress?.Report("Parsing subtitles...");
            List<SubtitleBlock> subtitleBlocks = _subtitleProcessor.ParseSubtitleFile(subtitlePath);

            progress?.Report("Analyzing subtitle blocks for matches...");

            // Filter only subtitle blocks where one of the enabled words matches
            List<SubtitleBlock> subtitleBlocksWithMatches = subtitleBlocks.Where(block =>
                filterWords.Any(f => !string.IsNullOrWhiteSpace(f) && ContainsWholeWord(block.Text, f))
            ).ToList();

            // Returning here leaves Findings, FindingItems and OutputSubtitleContent empty, so the
            // caller gets no subtitle output when nothing matched.
            if (subtitleBlocksWithMatches.Count == 0)
            {
                progress?.Report("No matches found in subtitles.");
                return result;
            }

            progress?.Report($"Found {subtitleBlocksWithMatches.Count} subtitle blocks with matches.");

            // Filter by accepted matches if specified
            List<SubtitleBlock> filteredBlocks = subtitleBlocksWithMatches;

            if (acceptedTimestamps != null)
            {
                // Blocks are selected by exact timestamp string equality, so the set must hold
                // timestamps formatted exactly as the parser produced them.
                filteredBlocks = subtitleBlocksWithMatches
                    .Where(b => acceptedTimestamps.Contains(b.Timestamp))
                    .ToList();
                progress?.Report($"Processing {filteredBlocks.Count} accepted matches (skipping {subtitleBlocksWithMatches.Count - filteredBlocks.Count} declined).");

                var declinedTimestamps = subtitleBlocksWithMatches
                    .Where(b => !acceptedTimestamps.Contains(b.Timestamp))
                    .Select(b => b.Timestamp)
                    .ToList();
                if (declinedTimestamps.Count > 0)
                {
                    progress?.Report($"Skipping declined timestamps: {string.Join(", ", declinedTimestamps)}");
                }
            }

            // Each block's duration plus 0.8 s matches the 0.4 s padding added on each side in
            // ProcessMatchAsync. For example, 30 accepted blocks of 1.5 s give 30 × 2.3 = 69 s,
            // which exceeds the 60 s threshold.
            double totalSpeechDuration = filteredBlocks.Sum(b => (b.EndSeconds - b.StartSeconds) + 0.8);

            byte[]? fullPcm = null;
            // Past 60 s of clip audio, one full extraction that is sliced in memory by
            // ExtractPcmSegment replaces one FFmpeg call per match. Below it, or with no model
            // loaded, fullPcm stays null.
            if (_voskService.IsModelLoaded && totalSpeechDuration > 60)
            {
                progress?.Report($"Extracting full audio for speech recognition...");
                string tempWav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(videoPath) + "_full_audio_16k_mono.wav");

                fullPcm = _ffmpegService.ExtractFullAudio(videoPath, tempWav);
            }

            result.Findings.Add($"Muting Log - {DateTime.Now}");
            result.Findings.Add($"Source: {subtitlePath}\n");

            int processedCount = 0;
            int findingIndex = 1;

            var timestampsToProcess = filteredBlocks.Select(b => b.Timestamp).ToHashSet();
            // This list is built before the loop edits any block text, using the same test the
            // loop applies to still-unedited blocks. Its order therefore lines up with the loop's
            // matched blocks, which currentMatchIndex relies on.
            var allMatchTimestamps = subtitleBlocks.Where(b =>
                filterWords.Any(f => !string.IsNullOrWhiteSpace(f) && ContainsWholeWord(b.Text, f))
            ).Select(b => b.Timestamp).ToList();

            progress?.Report($"Starting loop through {subtitleBlocks.Count} subtitle blocks, will process {timestampsToProcess.Count} matches");
            if (timestampToIndexMap != null && timestampToIndexMap.Count > 0)
            {
                var mapStr = string.Join(", ", timestampToIndexMap.Select(kvp => $"#{kvp.Value}:{kvp.Key}"));
                progress?.Report($"Using timestamp-to-index map: {mapStr}");
            }

            int currentMatchIndex = 0;  // Track which match we're currently processing
            foreach (var block in subtitleBlocks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                List<string> currentMatches = filterWords
                    .Where(f => !string.IsNullOrWhiteSpace(f) && ContainsWholeWord(block.Text, f))
                    .OrderByDescending(f => f.Length)
                    .ToList();

                string? matchWord = currentMatches.FirstOrDefault();

                if (matchWord != null)
                {
                    // Use the map if available, otherwise fall back to sequential numbering
                    int matchNumber = timestampToIndexMap?.ContainsKey(block.Timestamp) == true
                        ? timestampToIndexMap[block.Timestamp]
                        : findingIndex;

                    // Check if this timestamp should be processed
                    bool shouldProcess;
                    if (isTimestampAccepted != null)
                    {
                        shouldProcess = isTimestampAccepted(block.Timestamp);
                    }
                    else
                    {
                        shouldProcess = timestampsToProcess.Contains(block.Timestamp);
                    }

                    // Count remaining accepted items
                    int remainingCount = 0;
                    // With a predicate, this counts accepted timestamps from the current match
                    // onward, including the current one. Without a predicate, it subtracts before
                    // processedCount is incremented, so the current match is included there too.
                    if (isTimestampAccepted != null)
                    {
                        for (int i = currentMatchIndex; i < allMatchTimestamps.Count; i++)
                        {
                            if (isTimestampAccepted(allMatchTimestamps[i]))
                                remainingCount++;
                        }
                    }
                    else
                    {
                        remainingCount = timestampsToProcess.Count - processedCount;
                    }

                    // This advances for declined matches as well, keeping it aligned with
                    // allMatchTimestamps.
                    currentMatchIndex++;

                    if (!shouldProcess)
                    {
                        progress?.Report($"Skipping declined Match #{matchNumber}");
                        continue;
                    }

                    processedCount++;
                    progress?.Report($"Speech Recognition Processing Match #{matchNumber} ({remainingCount} remaining)");

                    result.Findings.Add($"[FOUND: {matchWord}] {block.Text.Trim()}");
                    result.Findings.Add($"   Time: {block.Timestamp}\n");

                    // ProcessMatchAsync appends its own Vosk or estimation log lines to Findings
                    // after the two lines above. It always returns at least one range.
                    var muteRanges = await ProcessMatchAsync(
                        block, matchWord, videoPath, fullPcm, result.Findings);

                    result.MuteRanges.AddRange(muteRanges);

                    // Add to FindingItems list
                    string originalText = block.Text.Trim();
                    string editedText = _subtitleProcessor.RemoveFilteredWordsFromText(block.Text, matchWord);
                    result.FindingItems.Add(new FindingItem
                    {
                        Index = matchNumber,
                        MatchedWord = matchWord,
                        OriginalText = originalText,
                        EditedText = editedText,
                        IntendedFilteredText = editedText,  // Initialize per-match intended state
                        Timestamp = block.Timestamp,
                        MuteRange = muteRanges.FirstOrDefault(),
                        AdditionalMuteRanges = muteRanges.Skip(1).ToList(),
                        IsAccepted = true
                    });

                    // Editing the block after its audio is processed keeps the original words in
                    // the text EstimateMuteRange searches.
                    block.Text = editedText;

                    if (timestampToIndexMap == null)
                        findingIndex++;
                }
            }

            // Generate subtitle output
            progress?.Report("Generating output subtitle file...");
            result.OutputSubtitleContent = _subtitleProcessor.GenerateSubtitleOutput(subtitleBlocks);

            // Generate video output path
            string ext = System.IO.Path.GetExtension(videoPath);
            string outName = System.IO.Path.GetFileNameWithoutExtension(videoPath) + "-output" + ext;
            result.OutputVideoPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(videoPath) ?? "", outName);

            return result;
        }

        /// <summary>
        /// Runs synchronously and wraps its list in a completed Task. It returns Vosk-based ranges
        /// when recognition finds the word, and otherwise a single estimated range. Any exception
        /// from extraction or recognition is caught, logged to findings, and replaced by the
        /// estimate, so one bad clip does not stop the run.
        /// </summary>
        private Task<List<MuteRange>> ProcessMatchAsync(
            SubtitleBlock block,
            string matchWord,
            string videoPath,
            byte[]? fullPcm,
            List<string> findings)
        {
            var muteRanges = new List<MuteRange>();

            if (!_voskService.IsModelLoaded)
            {
                muteRanges.Add(EstimateMuteRange(block, matchWord, findings));
                return Task.FromResult(muteRanges);
            }

            try
            {
                // The clip is widened by 0.4 s each side, clamped at zero, so words spoken
                // slightly outside the subtitle timing are still heard. For example, a block from
                // 0.2 to 1.5 yields a clip from 0 to 1.9.
                double exStart = Math.Max(0, block.StartSeconds - 0.4);
                double exEnd = block.EndSeconds + 0.4;

                byte[]? pcmData;
                if (fullPcm != null)
                {
                    pcmData = ExtractPcmSegment(fullPcm, exStart, exEnd);
                }
                else
                {
                    pcmData = _ffmpegService.ExtractAudioSegment(videoPath, exStart, exEnd);
                }

                if (pcmData.Length == 0)
                {
                    findings.Add($"VOSK skipped for '{matchWord}': Failed to extract audio.\n");
                    muteRanges.Add(EstimateMuteRange(block, matchWord, findings));
                    return Task.FromResult(muteRanges);
                }

                var words = _voskService.RecognizeWords(pcmData);
                findings.Add($"VOSK tokens ({words.Count}) for clip exStart={exStart:F3}, exEnd={exEnd:F3}\n");

                // A multi-word filter phrase is split into tokens. Any recognized word equal to
                // any token, ignoring case, is muted separately, wherever it falls in the padded
                // clip.
                string[] tokens = matchWord.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var matchWords = words.Where(w =>
                    tokens.Any(t => t.Equals(w.Word, StringComparison.OrdinalIgnoreCase))
                ).ToList();

                if (matchWords.Count > 0)
                {
                    foreach (var w in matchWords)
                    {
                        // Recognized word times are taken as seconds from the clip start, so
                        // exStart converts them to video time. Each word gets 0.05 s of margin on
                        // each side. For example, a word at 0.70 to 1.10 in a clip starting at
                        // 12.0 mutes 12.650 to 13.150.
                        double s = Math.Max(0, exStart + w.Start - 0.05);
                        double e = exStart + w.End + 0.05;
                        muteRanges.Add(new MuteRange(s, e));
                        findings.Add($"[VOSK MUTE: {w.Word}] mute {s:F3} to {e:F3}\n");
                    }
                }
                else
                {
                    findings.Add($"Vosk did not find '{matchWord}'. Falling back to estimation.\n");
                    muteRanges.Add(EstimateMuteRange(block, matchWord, findings));
                }
            }
            catch (Exception ex)
            {
                findings.Add($"Vosk processing failed for '{matchWord}': {ex.Message}. Falling back to estimation.\n");
                muteRanges.Add(EstimateMuteRange(block, matchWord, findings));
            }

            return Task.FromResult(muteRanges);
        }

        /// <summary>
        /// Slices the full-audio buffer by converting seconds to byte offsets. For example, 1.6 to
        /// 3.4 s gives offset 51200 and length 57600. A range running past the end is cut short,
        /// and one entirely beyond it returns an empty array, which the caller treats as an
        /// extraction failure.
        /// </summary>
        private byte[] ExtractPcmSegment(byte[] fullPcm, double exStart, double exEnd)
        {
            int bytesPerSecond = 16000 * 2;  // 16kHz mono = 32000 bytes/second
            int startOffset = (int)Math.Round(exStart * bytesPerSecond);
            int length = (int)Math.Round((exEnd - exStart) * bytesPerSecond);

            if (startOffset < 0) startOffset = 0;
            if (startOffset + length > fullPcm.Length)
                length = Math.Max(0, fullPcm.Length - startOffset);
            if (length <= 0) return Array.Empty<byte>();

            byte[] segment = new byte[length];
            Buffer.BlockCopy(fullPcm, startOffset, segment, 0, length);
            return segment;
        }

        /// <summary>
        /// Estimates the mute span by assuming the block's words are spread evenly over its
        /// duration. It finds the first run of block words equal to the match tokens after
        /// stripping punctuation other than apostrophes and hyphens and lowercasing. If the phrase
        /// is not found word for word, the whole block is muted.
        /// </summary>
        private MuteRange EstimateMuteRange(SubtitleBlock block, string matchWord, List<string> findings)
        {
            string[] words = block.Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Math.Max keeps the divisor at least 1, so a block with no words cannot divide by
            // zero.
            int n = Math.Max(1, words.Length);
            string[] matchTokens = matchWord.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            Func<string, string> stripPunct = (w) => new string(w.Where(c => char.IsLetterOrDigit(c) || c == '\'' || c == '-').ToArray());
            string[] nWords = words.Select(w => stripPunct(w).ToLowerInvariant()).ToArray();
            string[] nMatchTokens = matchTokens.Select(t => stripPunct(t).ToLowerInvariant()).ToArray();

            int firstIdx = -1;
            for (int idx = 0; idx + nMatchTokens.Length <= nWords.Length; idx++)
            {
                bool matched = true;
                for (int j = 0; j < nMatchTokens.Length; j++)
                {
                    if (nWords[idx + j] != nMatchTokens[j])
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched)
                {
                    firstIdx = idx;
                    break;
                }
            }

            double wordDur = (block.EndSeconds - block.StartSeconds) / n;

            if (firstIdx >= 0)
            {
                // Example: a block from 10.0 to 12.0 reading "what the heck man" gives wordDur
                // 0.5. "heck" sits at index 2, so the span is 10.96 to 11.54, padded by 0.04 s.
                double muteStart = block.StartSeconds + firstIdx * wordDur - 0.04;
                double muteEnd = block.StartSeconds + (firstIdx + nMatchTokens.Length) * wordDur + 0.04;

                muteStart = Math.Max(block.StartSeconds, muteStart);
                muteEnd = Math.Min(block.EndSeconds, muteEnd);

                // A span wider than 0.6 s is cut to 0.6 s around its midpoint, limiting how much
                // speech is lost when the even-spacing guess is coarse.
                if ((muteEnd - muteStart) > 0.6)
                {
                    double mid = (muteStart + muteEnd) / 2;
                    muteStart = Math.Max(block.StartSeconds, mid - 0.3);
                    muteEnd = Math.Min(block.EndSeconds, mid + 0.3);
                }

                // The 0.08 s floor keeps very short blocks from producing an inaudible mute,
                // though clamping to EndSeconds can still leave it shorter.
                if (muteEnd - muteStart < 0.08)
                    muteEnd = Math.Min(block.EndSeconds, muteStart + 0.08);

                findings.Add($"[ESTIMATED MUTE: {matchWord}] => mute {muteStart:F3} to {muteEnd:F3}\n");
                return new MuteRange(muteStart, muteEnd);
            }

            findings.Add($"[FALLBACK MUTE: {matchWord}] Muting entire subtitle duration.\n");
            return new MuteRange(block.StartSeconds, block.EndSeconds);
        }

        /// <summary>
        /// Encodes only the first 10 seconds (-t before -i limits the input) to a null output with
        /// the same filter graph as ProcessVideo. It returns 10 divided by the benchSeconds
        /// reported by RunSilent, floored at 0.001 so a zero report cannot divide by zero. For
        /// example, a report of 2.5 gives 4.0.
        /// </summary>
        public async Task<double> BenchmarkSpeedAsync(string videoPath, List<MuteRange> muteRanges)
        {
            int streamCount = _ffmpegService.GetAudioStreamCount(videoPath);
            // The terms are joined with '+', so the sum is nonzero, and muting is enabled,
            // whenever t lies inside any range; with no ranges the expression is 0, so nothing is
            // muted. Invariant culture keeps the decimal point a '.', which FFmpeg expects.
            string volumeFilter = string.Join("+", muteRanges.Select(r => $"between(t,{r.Start.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)},{r.End.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)})").DefaultIfEmpty("0"));

            var filterBuilder = new List<string>();
            for (int i = 0; i < streamCount; i++)
            {
                // Every audio stream gets its own labelled output. aresample=async=1 keeps the
                // audio aligned to its timestamps, and volume=0 applies only while the enable
                // expression is nonzero.
                filterBuilder.Add($"[0:a:{i}]aresample=async=1,volume=0:enable='{volumeFilter}'[a{i}]");
            }
            string complex = string.Join(";", filterBuilder);

            // Only the first video stream is kept. The '?' makes the subtitle map optional, so
            // inputs without subtitle streams do not fail.
            var mapBuilder = new List<string> { "-map 0:v:0" };
            for (int i = 0; i < streamCount; i++) mapBuilder.Add($"-map [a{i}]");
            mapBuilder.Add("-map 0:s? -ignore_unknown");
            string maps = string.Join(" ", mapBuilder);

            string testArgs = $"-t 10 -i \"{videoPath}\" -filter_complex \"{complex}\" {maps} " +
                              $"-c:v copy -c:a aac -ac 2 -f null -";

            double benchSeconds = 0;
            await Task.Run(() =>
            {
                _ffmpegService.RunSilent(testArgs, out benchSeconds, out _);
            });

            return 10.0 / Math.Max(benchSeconds, 0.001);
        }

        /// <summary>
        /// Blocks until FFmpeg exits, reporting percent complete from the -progress output. It
        /// throws InvalidOperationException when FFmpeg cannot start or exits non-zero. The video
        /// is stream-copied and each audio stream is re-encoded to 192k stereo AAC, and -y
        /// overwrites an existing output file.
        /// </summary>
        public void ProcessVideo(string outputPath, string videoPath, List<MuteRange> muteRanges, Action<double>? progressCallback = null)
        {
            int streamCount = _ffmpegService.GetAudioStreamCount(videoPath);
            double totalDuration = _ffmpegService.GetVideoDuration(videoPath);
            string volumeFilter = string.Join("+", muteRanges.Select(r => $"between(t,{r.Start.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)},{r.End.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)})").DefaultIfEmpty("0"));

            // Build a filter_complex that re-creates each audio stream with its muting filter applied
            var filterBuilder = new List<string>();
            for (int i = 0; i < streamCount; i++)
            {
                filterBuilder.Add($"[0:a:{i}]aresample=async=1,volume=0:enable='{volumeFilter}'[a{i}]");
            }
            string complex = string.Join(";", filterBuilder);

            var mapBuilder = new List<string> { "-map 0:v:0" };
            for (int i = 0; i < streamCount; i++) mapBuilder.Add($"-map [a{i}]");
            mapBuilder.Add("-map 0:s? -ignore_unknown");
            string maps = string.Join(" ", mapBuilder);

            string args = $"-i \"{videoPath}\" -progress pipe:1 -nostats -filter_complex \"{complex}\" {maps} " +
                          $"-c:v copy -c:a aac -b:a 192k -ac 2 \"{outputPath}\" -y";

            using var process = _ffmpegService.StartProcess(args);
            // If the process could not be started, no output is written, and the caller is told.
            if (process == null) throw new InvalidOperationException("FFmpeg could not be started.");

            double lastReportedPercent = 0;
            while (!process.HasExited)
            {
                string? line = process.StandardOutput.ReadLine();
                // With -progress pipe:1, FFmpeg writes key=value lines to stdout. Only out_time
                // lines are parsed, and their HH:MM:SS.fraction value fits TimeSpan.TryParse.
                if (line != null && line.StartsWith("out_time=") && TimeSpan.TryParse(line.Substring(9).Trim(), out var outTime))
                {
                    // Percent is out_time over the probed total duration, clamped to 0–100. Only
                    // increases are reported, so the callback sees a non-decreasing sequence.
                    double percent = Math.Clamp((outTime.TotalSeconds / totalDuration) * 100.0, 0, 100);
                    if (percent > lastReportedPercent)
                    {
                        lastReportedPercent = percent;
                        progressCallback?.Invoke(percent);
                    }
                }
            }
            // WaitForExit makes sure the process has fully finished before ExitCode is read.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException($"FFmpeg failed with exit code {process.ExitCode}.");
        }

        /// <summary>
        /// Returns the parser's blocks unchanged. Nothing here is filtered or edited.
        /// </summary>
        public List<SubtitleBlock> ParseSubtitles(string subtitlePath)
        {
            return _subtitleProcessor.ParseSubtitleFile(subtitlePath);
        }

        public void SaveSubtitle(List<SubtitleBlock> blocks, string outputPath)
        {
            string output = _subtitleProcessor.GenerateSubtitleOutput(blocks);
            // WriteAllText creates or overwrites the file in UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(outputPath, output);
        }

    }
}
