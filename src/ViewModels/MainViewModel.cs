/*
 * Runs the main window's workflow for muting words in a video's audio, using a subtitle file to
 * find them. After InitializeAsync prepares FFmpeg and starts loading the Vosk model in the
 * background, FilterVideoAsync runs a subtitle-only preflight and loads its findings for review.
 * It then starts ProcessSpeechAndBenchmarkAsync, which runs speech recognition to time the words
 * and benchmarks encoding speed. ProcessVideoConfirmedAsync consumes a processing credit and
 * encodes the output from the accepted findings' mute ranges. _pendingResult carries the analysis
 * through these stages, and the busy flags feed CanFilter and CanProceedWithProcessing, which
 * decide when the next step is allowed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using AudioFilter.Models;
using AudioFilter.Services;
using Microsoft.Win32;

namespace AudioFilter.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    private readonly FFmpegService _ffmpegService;
    private readonly VoskService _voskService;
    private readonly AudioFilterService _audioFilterService;
    private readonly FilterManager _filterManager;

    /// <summary>
    /// Created in the constructor rather than injected, so this view model owns them and subscribes
    /// to their events there.
    /// </summary>
    public FilterViewModel FilterViewModel { get; }
    public FindingsViewModel FindingsViewModel { get; }
    public SettingsViewModel SettingsViewModel { get; }

    private string _videoPath = string.Empty;
    public string VideoPath
    {
        get => _videoPath;
        set
        {
            // Runs only on a real change, because SetProperty returns false when the path is the
            // same. A new video drops any findings and estimate from the previous one, and
            // subtitle detection runs last because it may set SubtitlePath, which triggers the
            // same resets.
            if (SetProperty(ref _videoPath, value))
            {
                OnPropertyChanged(nameof(CanFilter));
                HasFindingsReady = false;
                EstimatedProcessingTime = string.Empty;
                BenchmarkStatus = string.Empty;
                TryAutoDetectSubtitle();
            }
        }
    }

    private string _subtitlePath = string.Empty;
    public string SubtitlePath
    {
        get => _subtitlePath;
        set
        {
            // A new subtitle file makes the existing findings and time estimate stale, so both are
            // cleared and the review must be rerun.
            if (SetProperty(ref _subtitlePath, value))
            {
                OnPropertyChanged(nameof(CanFilter));
                HasFindingsReady = false;
                EstimatedProcessingTime = string.Empty;
                BenchmarkStatus = string.Empty;
            }
        }
    }

    private string _statusMessage = "Initializing...";
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    private string _logOutput = string.Empty;
    public string LogOutput
    {
        get => _logOutput;
        set => SetProperty(ref _logOutput, value);
    }

    private double _progressValue;
    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    private bool _isProcessing;
    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            // CanFilter and CanProceedWithProcessing are computed properties with no setters, so
            // each flag they read has to raise their change notifications itself.
            if (SetProperty(ref _isProcessing, value))
            {
                OnPropertyChanged(nameof(CanFilter));
                OnPropertyChanged(nameof(CanProceedWithProcessing));
            }
        }
    }

    private bool _isInitialized;
    public bool IsInitialized
    {
        get => _isInitialized;
        set => SetProperty(ref _isInitialized, value);
    }

    private bool _isPreflightRunning;
    public bool IsPreflightRunning
    {
        get => _isPreflightRunning;
        set
        {
            if (SetProperty(ref _isPreflightRunning, value))
                OnPropertyChanged(nameof(ShowFilterButton));
        }
    }

    private bool _showConfirmation;
    public bool ShowConfirmation
    {
        get => _showConfirmation;
        set
        {
            if (SetProperty(ref _showConfirmation, value))
                OnPropertyChanged(nameof(ShowFilterButton));
        }
    }

    private string _confirmationMessage = string.Empty;
    public string ConfirmationMessage
    {
        get => _confirmationMessage;
        set => SetProperty(ref _confirmationMessage, value);
    }

    /// <summary>
    /// Holds the current analysis result. The preflight fills it, speech recognition replaces it,
    /// and cancelling clears it to null. Its OutputVideoPath is the file the final encode writes.
    /// </summary>
    private ProcessingResult? _pendingResult;

    /// <summary>
    /// Starts on tab index 2. The workflow later moves to 3 for reviewing findings, to 0 when a
    /// credit is needed, and to 4 after processing.
    /// </summary>
    private int _selectedTabIndex = 2;
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    private bool _hasFindingsReady;
    public bool HasFindingsReady
    {
        get => _hasFindingsReady;
        set => SetProperty(ref _hasFindingsReady, value);
    }

    private bool _isBenchmarking;
    public bool IsBenchmarking
    {
        get => _isBenchmarking;
        set
        {
            if (SetProperty(ref _isBenchmarking, value))
                OnPropertyChanged(nameof(CanProceedWithProcessing));
        }
    }

    private bool _isProcessingSpeech;
    public bool IsProcessingSpeech
    {
        get => _isProcessingSpeech;
        set
        {
            if (SetProperty(ref _isProcessingSpeech, value))
                OnPropertyChanged(nameof(CanProceedWithProcessing));
        }
    }

    private string _benchmarkStatus = string.Empty;
    public string BenchmarkStatus
    {
        get => _benchmarkStatus;
        set => SetProperty(ref _benchmarkStatus, value);
    }

    private string _estimatedProcessingTime = string.Empty;
    public string EstimatedProcessingTime
    {
        get => _estimatedProcessingTime;
        set => SetProperty(ref _estimatedProcessingTime, value);
    }

    private string _voskLoadingStatus = string.Empty;
    public string VoskLoadingStatus
    {
        get => _voskLoadingStatus;
        set => SetProperty(ref _voskLoadingStatus, value);
    }

    private bool _isVoskLoading;
    /// <summary>
    /// The background model load started by InitializeAsync. ProcessSpeechAndBenchmarkAsync awaits
    /// it when a preflight finishes before the model is ready.
    /// </summary>
    private Task? _voskLoadingTask;
    private bool _hasResultReady;
    public bool HasResultReady
    {
        get => _hasResultReady;
        set => SetProperty(ref _hasResultReady, value);
    }

    /// <summary>
    /// Allows only one segment reprocess at a time and blocks proceeding while one runs. An edit
    /// that arrives during a reprocess is dropped, not queued.
    /// </summary>
    private bool _isReprocessingSegment;

    private string _resultVideoPath = string.Empty;
    public string ResultVideoPath
    {
        get => _resultVideoPath;
        set
        {
            if (SetProperty(ref _resultVideoPath, value))
            {
                OnPropertyChanged(nameof(ResultVideoFileName));
            }
        }
    }

    /// <summary>
    /// Derived from ResultVideoPath, whose setter raises the change notification for this property.
    /// </summary>
    public string ResultVideoFileName
    {
        get
        {
            if (string.IsNullOrEmpty(ResultVideoPath))
                return string.Empty;
            return Path.GetFileName(ResultVideoPath);
        }
    }

    private string _resultFolderPath = string.Empty;
    public string ResultFolderPath
    {
        get => _resultFolderPath;
        set => SetProperty(ref _resultFolderPath, value);
    }

    public bool ShowFilterButton => !IsPreflightRunning && !ShowConfirmation;
    /// <summary>
    /// File.Exists is checked each time this is read, so a file deleted after selection disables
    /// filtering the next time the binding or command asks.
    /// </summary>
    public bool CanFilter => !IsProcessing && !IsPreflightRunning && !ShowConfirmation && _isInitialized && File.Exists(VideoPath) && File.Exists(SubtitlePath);
    /// <summary>
    /// After a preparation error, EstimatedProcessingTime holds "Estimation unavailable". That text
    /// is not empty, so proceeding is still allowed once the busy flags clear.
    /// </summary>
    public bool CanProceedWithProcessing => !IsProcessing && !IsBenchmarking && !IsProcessingSpeech && !_isReprocessingSegment && !string.IsNullOrEmpty(EstimatedProcessingTime);

    public ICommand BrowseVideoCommand { get; }
    public ICommand BrowseSubtitleCommand { get; }
    public ICommand FilterCommand { get; }
    public ICommand ConfirmYesCommand { get; }
    public ICommand ConfirmNoCommand { get; }
    public ICommand OpenResultVideoCommand { get; }
    public ICommand OpenResultFolderCommand { get; }

    /// <summary>
    /// Set when the user is sent to tab 0 to get a credit. OnCodePurchased checks it to restart
    /// processing without another click.
    /// </summary>
    private bool _shouldAutoProcessAfterCodePurchase;
    /// <summary>
    /// Carries the count from credit verification until the end of encoding, where it is reported
    /// to the user and then reset to zero.
    /// </summary>
    private int _invalidCreditsRemovedCount;
    private readonly ThemeService _themeService;
    private readonly CreditService _creditService;

    /// <summary>
    /// The finding and settings events are wired here, so edits, acceptances and credit purchases
    /// reach this view model from construction onward.
    /// </summary>
    public MainViewModel(FFmpegService ffmpegService, VoskService voskService, AudioFilterService audioFilterService, FilterManager filterManager, ThemeService themeService, CreditService creditService)
    {
        _ffmpegService = ffmpegService;
        _voskService = voskService;
        _audioFilterService = audioFilterService;
        _filterManager = filterManager;
        FilterViewModel = new FilterViewModel(filterManager);
        _themeService = themeService;
        FindingsViewModel = new FindingsViewModel();
        SettingsViewModel = new SettingsViewModel(themeService, creditService);
        _creditService = creditService;

        FindingsViewModel.FindingAccepted += OnFindingAccepted;
        FindingsViewModel.LogMessage += (sender, msg) => AppendLog(msg);
        SettingsViewModel.CodePurchased += OnCodePurchased;

        BrowseVideoCommand = new RelayCommand(BrowseVideo);
        BrowseSubtitleCommand = new RelayCommand(BrowseSubtitle);
        // Only the filter command has a can-execute check. The confirmation commands rely on the
        // null check and the flags inside the methods they call.
        FilterCommand = new RelayCommand(async () => await FilterVideoAsync(), () => CanFilter);
        ConfirmYesCommand = new RelayCommand(async () => await ProcessVideoConfirmedAsync());
        ConfirmNoCommand = new RelayCommand(CancelProcessing);
        OpenResultVideoCommand = new RelayCommand(OpenResultVideo);
        OpenResultFolderCommand = new RelayCommand(OpenResultFolder);
    }

    /// <summary>
    /// Must run before filtering. CanFilter stays false until IsInitialized is set at the end of
    /// this method.
    /// </summary>
    public async Task InitializeAsync()
    {
        StatusMessage = "Checking FFmpeg...";
        AppendLog("Initializing Audio Filter...");

        bool loggedFFmpegDownloadStart = false;
        // The download reports many messages starting with "Downloading FFmpeg:", so only the
        // first one is written to the log. StatusMessage still shows each message as it arrives.
        var ffmpegProgress = new Progress<string>(msg =>
        {
            if (msg.StartsWith("Downloading FFmpeg:"))
            {
                if (!loggedFFmpegDownloadStart)
                {
                    AppendLog("Downloading FFmpeg binaries (~100MB)...");
                    loggedFFmpegDownloadStart = true;
                }
            }
            else
            {
                AppendLog(msg);
            }
            StatusMessage = msg;
        });

        var ffmpegDownloadProgress = new Progress<double>(percent =>
        {
            ProgressValue = percent;
        });

        // If FFmpeg fails, the user chooses between two paths. Yes copies the install command and
        // returns early, leaving IsInitialized false and the model and filters unloaded. No
        // continues into the normal startup below.
        if (!await _ffmpegService.InitializeAsync(ffmpegProgress, ffmpegDownloadProgress))
        {
            StatusMessage = "FFmpeg could not be initialized.";
            AppendLog("ERROR: FFmpeg could not be downloaded or initialized.");
            
            var copyCommandChoice = System.Windows.MessageBox.Show(
                "FFmpeg is required but not found.\n\n" +
                "The easiest way to install it:\n\n" +
                "1. Open PowerShell or Command Prompt\n" +
                "2. Run: winget install ffmpeg\n" +
                "3. Restart this application\n\n" +
                "Click YES to copy the command to clipboard,\n" +
                "or NO to continue without FFmpeg (features will be limited).",
                "FFmpeg Not Found",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // If the clipboard cannot be set, the same command is shown in a message box instead.
            if (copyCommandChoice == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    System.Windows.Clipboard.SetText("winget install ffmpeg");
                    System.Windows.MessageBox.Show(
                        "The command 'winget install ffmpeg' has been copied to your clipboard.\n\n" +
                        "Paste it in PowerShell or Command Prompt and press Enter.\n" +
                        "Then restart this application.",
                        "Command Copied",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                catch
                {
                    System.Windows.MessageBox.Show(
                        "To install FFmpeg, run this command:\n\n" +
                        "winget install ffmpeg\n\n" +
                        "Then restart this application.",
                        "Installation Instructions",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                return;
            }
            else
            {
                AppendLog("Continuing without FFmpeg. Some features may not work.");
                StatusMessage = "Running without FFmpeg - limited functionality.";
            }
        }

        // Clears the download progress so the bar starts empty for the preflight.
        ProgressValue = 0;
        AppendLog("FFmpeg ready.");
        StatusMessage = "Ready. Select a video file to begin.";
        IsInitialized = true;

        // Deliberately not awaited, so the user can pick files and run a preflight while the large
        // model loads. The task is kept so a later preflight can wait for it.
        _voskLoadingTask = Task.Run(async () => await LoadVoskModelInBackgroundAsync());
        _filterManager.LoadFilters();
        // IsInitialized does not raise CanFilter itself, so the filter button is re-evaluated
        // here.
        OnPropertyChanged(nameof(CanFilter));
    }

    /// <summary>
    /// Runs inside Task.Run, where there is no UI synchronization context. That is why every status
    /// and log update in this method goes through the dispatcher explicitly.
    /// </summary>
    private async Task LoadVoskModelInBackgroundAsync()
    {
        // Set only inside the task, so ProcessSpeechAndBenchmarkAsync sees the model as loading
        // only between this line and the end of the method.
        _isVoskLoading = true;

        Application.Current.Dispatcher.Invoke(() =>
        {
            AppendLog("Loading Vosk speech recognition model in background...");
            VoskLoadingStatus = "Loading speech recognition model...";
        });

        bool loggedDownloadStart = false;
        // Progress objects created here capture no UI context, so their callbacks run on pool
        // threads and must invoke the dispatcher. Repeated "Downloading:" messages are collapsed
        // into one log line.
        var voskProgress = new Progress<string>(msg =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (msg.StartsWith("Downloading:"))
                {
                    if (!loggedDownloadStart)
                    {
                        AppendLog("Downloading Vosk model (~1.8GB)...");
                        VoskLoadingStatus = "Downloading speech recognition model (~1.8GB)...";
                        loggedDownloadStart = true;
                    }
                }
                else
                {
                    AppendLog(msg);
                }
            });
        });

        // The status wording depends on whether a download message has been seen. A percentage
        // reported before any download counts as loading from disk.
        var voskDownloadProgress = new Progress<double>(percent =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (loggedDownloadStart)
                {
                    VoskLoadingStatus = $"Downloading speech recognition model... {percent:F0}%";
                }
                else
                {
                    VoskLoadingStatus = $"Loading speech recognition model... {percent:F0}%";
                }
            });
        });

        // The result is only reported here. Later code checks _voskService.IsModelLoaded, not this
        // local value.
        bool modelLoaded = await _voskService.EnsureModelAvailableAsync(voskProgress, voskDownloadProgress);

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (modelLoaded)
            {
                AppendLog("Vosk model loaded successfully and ready for speech recognition.");
                VoskLoadingStatus = "Speech recognition model ready";
            }
            else
            {
                AppendLog("Vosk model could not be loaded. Speech recognition will be unavailable.");
                VoskLoadingStatus = "Speech recognition unavailable";
            }
        });

        _isVoskLoading = false;
    }

    private void BrowseVideo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Video File",
            Filter = "Video Files (*.mp4;*.mkv;*.avi;*.mov)|*.mp4;*.mkv;*.avi;*.mov|All Files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            VideoPath = dialog.FileName;
            AppendLog($"Selected video: {VideoPath}");
        }
    }

    private void BrowseSubtitle()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Subtitle File",
            Filter = "Subtitle Files (*.srt)|*.srt|All Files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            SubtitlePath = dialog.FileName;
            AppendLog($"Selected subtitle: {SubtitlePath}");
        }
    }

    /// <summary>
    /// Matching follows a fixed order. An .srt with exactly the video's base name wins. Otherwise
    /// the first .srt in the same folder whose base name contains, or is contained in, the video's
    /// base name is used, ignoring case. For video "Movie.2020.mkv", "Movie.2020.en.srt" matches
    /// because its base name contains "Movie.2020".
    /// </summary>
    private void TryAutoDetectSubtitle()
    {
        if (string.IsNullOrEmpty(VideoPath) || !File.Exists(VideoPath))
            return;

        var directory = Path.GetDirectoryName(VideoPath) ?? "";
        var videoNameWithoutExt = Path.GetFileNameWithoutExtension(VideoPath);
        var expectedSubtitle = Path.Combine(directory, $"{videoNameWithoutExt}.srt");

        // The exact match returns before the folder scan, so a more loosely named file never
        // overrides it.
        if (File.Exists(expectedSubtitle))
        {
            SubtitlePath = expectedSubtitle;
            AppendLog($"Auto-detected subtitle: {SubtitlePath}");
            StatusMessage = "Video and subtitle files selected.";
            return;
        }

        // Only the video's own folder is searched. Directory.GetFiles does not guarantee an order,
        // so when several files match, which one is taken is not fixed.
        var srtFiles = Directory.GetFiles(directory, "*.srt", SearchOption.TopDirectoryOnly);
        foreach (var srtFile in srtFiles)
        {
            var srtNameWithoutExt = Path.GetFileNameWithoutExtension(srtFile);
            if (srtNameWithoutExt.Contains(videoNameWithoutExt, StringComparison.OrdinalIgnoreCase) ||
                videoNameWithoutExt.Contains(srtNameWithoutExt, StringComparison.OrdinalIgnoreCase))
            {
                SubtitlePath = srtFile;
                AppendLog($"Auto-detected subtitle: {SubtitlePath}");
                StatusMessage = "Video and subtitle files selected.";
                return;
            }
        }

        // The previous video's subtitle would not match this video.
        SubtitlePath = string.Empty;
        // Clearing the subtitle path just before this also clears the findings and estimate
        // through its setter.
        AppendLog("No subtitle file found. Please select one manually.");
        StatusMessage = "Please select a subtitle file.";
    }

    /// <summary>
    /// Runs the subtitle-only preflight, writes its outputs beside the video, and loads the
    /// findings for review. It then starts recognition and benchmarking without waiting, so the
    /// user can review findings while that work runs.
    /// </summary>
    private async Task FilterVideoAsync()
    {
        try
        {
            // Items from an earlier run must stop reporting edits here. Otherwise an edit in a
            // stale list would start a segment reprocess.
            if (_pendingResult != null && _pendingResult.FindingItems != null)
            {
                foreach (var item in _pendingResult.FindingItems)
                {
                    item.PropertyChanged -= Finding_PropertyChanged;
                }
            }

            IsPreflightRunning = true;
            ProgressValue = 0;
            StatusMessage = "Analyzing subtitles...";
            AppendLog("\n=== Starting preflight check ===");

            // The analysis runs on a pool thread. The await then resumes here to update bound
            // properties.
            _pendingResult = await Task.Run(() =>
                _audioFilterService.AnalyzeSubtitlesOnly(VideoPath, SubtitlePath));

            // With no findings, nothing is written and recognition is not started. The preflight
            // flag is cleared before returning so the filter button reappears.
            if (_pendingResult.FindingItems.Count == 0)
            {
                StatusMessage = "No matches found in subtitles.";
                AppendLog("No matches found. Processing complete.");
                System.Windows.MessageBox.Show(
                    "No filter words were found in the subtitles.",
                    "No Matches",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                IsPreflightRunning = false;
                return;
            }

            // Named "<video name>-output.srt" in the video's folder, overwriting any earlier file.
            // ProcessVideoConfirmedAsync later rewrites the same path with the reviewed texts.
            var outputSubtitlePath = Path.Combine(
                Path.GetDirectoryName(VideoPath) ?? "",
                $"{Path.GetFileNameWithoutExtension(VideoPath)}-output.srt");
            File.WriteAllText(outputSubtitlePath, _pendingResult.OutputSubtitleContent);
            AppendLog($"Output subtitle saved: {outputSubtitlePath}");

            // Uses a fixed file name, so every video in a folder writes over the same findings
            // file.
            var findingsPath = Path.Combine(
                Path.GetDirectoryName(VideoPath) ?? "",
                "findings.txt");
            File.WriteAllLines(findingsPath, _pendingResult.Findings);
            AppendLog($"Findings saved: {findingsPath}");

            AppendLog($"Found {_pendingResult.FindingItems.Count} matches.");

            FindingsViewModel.LoadFindings(_pendingResult.FindingItems);

            // Subscribes after loading, so any later EditedText change on these items starts a
            // segment reprocess through Finding_PropertyChanged.
            foreach (var item in _pendingResult.FindingItems)
            {
                item.PropertyChanged += Finding_PropertyChanged;
            }

            StatusMessage = $"Review {_pendingResult.FindingItems.Count} findings. Edit or decline items, then proceed.";
            ProgressValue = 0;
            HasFindingsReady = true;
            SelectedTabIndex = 3;
            IsPreflightRunning = false;

            // Fire-and-forget. The method catches its own exceptions, and its progress shows
            // through BenchmarkStatus and EstimatedProcessingTime.
            _ = ProcessSpeechAndBenchmarkAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Error during preflight check.";
            AppendLog($"ERROR: {ex.Message}");
            System.Windows.MessageBox.Show($"An error occurred during preflight:\n{ex.Message}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            IsPreflightRunning = false;
        }
    }

    /// <summary>
    /// Waits for the background model when needed, runs full-video recognition, and copies the
    /// resulting mute ranges onto unedited accepted findings. It then benchmarks encoding speed to
    /// set EstimatedProcessingTime, which CanProceedWithProcessing requires.
    /// </summary>
    private async Task ProcessSpeechAndBenchmarkAsync()
    {
        try
        {
            // Waits only when the background load is still in progress. If loading has already
            // ended, the code goes straight to recognition.
            if (_isVoskLoading && _voskLoadingTask != null)
            {
                IsProcessingSpeech = true;
                BenchmarkStatus = VoskLoadingStatus;
                AppendLog("Speech recognition model is still loading. Please wait...");
                
                // System.Timers.Timer raises Elapsed on a pool thread, so every 100 ms the loading
                // status is copied to BenchmarkStatus through the dispatcher.
                var statusUpdateTimer = new System.Timers.Timer(100);
                statusUpdateTimer.Elapsed += (s, e) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        BenchmarkStatus = VoskLoadingStatus;
                    });
                };
                statusUpdateTimer.Start();
                
                await _voskLoadingTask;
                
                statusUpdateTimer.Stop();
                statusUpdateTimer.Dispose();

                // A failed load ends preparation here. EstimatedProcessingTime stays empty, so
                // proceeding stays disabled.
                if (!_voskService.IsModelLoaded)
                {
                    BenchmarkStatus = "Speech recognition unavailable - model failed to load";
                    AppendLog("ERROR: Speech recognition model failed to load.");
                    IsProcessingSpeech = false;
                    return;
                }

                AppendLog("Speech recognition model loaded. Starting processing...");
            }

            // Clearing the estimate blocks proceeding until the new benchmark finishes.
            IsProcessingSpeech = true;
            BenchmarkStatus = "Processing speech recognition...";
            EstimatedProcessingTime = string.Empty;

            var progress = new Progress<string>(msg =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    BenchmarkStatus = msg;
                    AppendLog(msg);
                });
            });

            AppendLog($"Capturing current accept/decline state from Findings list...");
            AppendLog($"Total findings in list: {FindingsViewModel.Findings.Count}");
            for (int i = 0; i < FindingsViewModel.Findings.Count; i++)
            {
                var f = FindingsViewModel.Findings[i];
                AppendLog($"  Finding #{f.Index} at {f.Timestamp}: IsAccepted={f.IsAccepted}");
            }

            // A snapshot of which timestamps are accepted when recognition starts.
            var acceptedTimestamps = FindingsViewModel.Findings.Where(f => f.IsAccepted).Select(f => f.Timestamp).ToHashSet();
            
            // ToDictionary throws on a duplicate timestamp. That exception is caught below and
            // shown as a preparation error.
            var timestampToIndexMap = FindingsViewModel.Findings.ToDictionary(f => f.Timestamp, f => f.Index);
            
            // Unlike the snapshot above, this searches the live findings list on each call, so it
            // reflects accept or decline changes made after recognition starts. A timestamp with
            // no finding counts as not accepted.
            Func<string, bool> isTimestampAccepted = (string timestamp) =>
            {
                var finding = FindingsViewModel.Findings.FirstOrDefault(f => f.Timestamp == timestamp);
                return finding?.IsAccepted ?? false;
            };

            int acceptedCount = FindingsViewModel.Findings.Count(f => f.IsAccepted);
            int declinedCount = FindingsViewModel.Findings.Count - acceptedCount;
            AppendLog($"Initial state: {acceptedCount} accepted match(es), {declinedCount} declined match(es)");
            AppendLog($"NOTE: You can decline matches during processing and they will be skipped in real-time.");
            if (declinedCount > 0)
            {
                var declinedTimestamps = FindingsViewModel.Findings.Where(f => !f.IsAccepted).Select(f => f.Timestamp).ToList();
                AppendLog($"Declined timestamps: {string.Join(", ", declinedTimestamps)}");
            }

            // The texts as recognition starts; a finding edited after this gets its ranges from
            // the segment reprocess that the edit starts.
            var textsAtStart = FindingsViewModel.Findings.ToDictionary(f => f.Timestamp, f => f.EditedText);
            // Captures the result that was pending when recognition started, so the check below
            // can tell whether another filter run replaced it during the wait.
            var preflightResult = _pendingResult;
            var speechResult = await Task.Run(() =>
                _audioFilterService.ProcessVideoAsync(VideoPath, SubtitlePath, progress, default, acceptedTimestamps, timestampToIndexMap, isTimestampAccepted).Result);

            // A filter run started while recognition ran has replaced the preflight result, and
            // its own recognition fills its findings. Otherwise this result replaces the
            // preflight one: its mute ranges feed the benchmark and its OutputVideoPath is used
            // for the final encode.
            if (_pendingResult != preflightResult && _pendingResult != null)
                return;
            // If cancelling cleared the pending result to null, the condition above is false, so
            // the speech result still becomes pending.
            _pendingResult = speechResult;

            // Copies ranges only for accepted findings whose text is unchanged since recognition
            // started. Example: if finding A was edited during the run, A keeps the ranges its
            // segment reprocess produced, while unedited finding B takes the ranges from the
            // speech result.
            foreach (var finding in FindingsViewModel.Findings.Where(f => f.IsAccepted && f.EditedText == textsAtStart[f.Timestamp]))
            {
                var processedFinding = _pendingResult.FindingItems.FirstOrDefault(f => f.Timestamp == finding.Timestamp);
                if (processedFinding != null)
                {
                    finding.MuteRange = processedFinding.MuteRange;
                    finding.AdditionalMuteRanges.Clear();
                    finding.AdditionalMuteRanges.AddRange(processedFinding.AdditionalMuteRanges);
                }
            }

            IsProcessingSpeech = false;
            AppendLog("Speech recognition complete.");

            IsBenchmarking = true;
            BenchmarkStatus = "Analyzing encoding speed...";

            // Benchmarks using the speech result's own MuteRanges, not the per-finding ranges the
            // user may since have changed.
            var speed = await Task.Run(() =>
                _audioFilterService.BenchmarkSpeedAsync(VideoPath, _pendingResult.MuteRanges).Result);

            var videoDuration = _ffmpegService.GetVideoDuration(VideoPath);
            // Speed is treated as seconds of video encoded per second. Example: a 3600 s video at
            // speed 12 gives 300 s, shown as 00:05:00. A speed of 0 gives an infinite value, so
            // FromSeconds throws and the catch reports the estimate as unavailable.
            var estimatedDuration = TimeSpan.FromSeconds(videoDuration / speed);

            AppendLog($"Video duration: {TimeSpan.FromSeconds(videoDuration):hh\\:mm\\:ss}");
            AppendLog($"Estimated processing time: {estimatedDuration:hh\\:mm\\:ss}");

            EstimatedProcessingTime = $"Estimated processing time: {estimatedDuration:hh\\:mm\\:ss}";
            BenchmarkStatus = $"Estimated processing time: {estimatedDuration:hh\\:mm\\:ss}";
            IsBenchmarking = false;
        }
        catch (Exception ex)
        {
            BenchmarkStatus = "Error during preparation";
            EstimatedProcessingTime = "Estimation unavailable";
            AppendLog($"Preparation error: {ex.Message}");
            IsProcessingSpeech = false;
            IsBenchmarking = false;
        }
    }

    /// <summary>
    /// Checks for and consumes a credit, writes the reviewed subtitle, then encodes the video with
    /// the accepted findings' mute ranges.
    /// </summary>
    private async Task ProcessVideoConfirmedAsync()
    {
        // Returns when there is no result, such as after CancelProcessing or before any preflight.
        if (_pendingResult == null) return;

        // With no local credits, nothing is consumed. Answering Yes only opens tab 0 and sets the
        // auto-process flag.
        var unusedCodes = _creditService.GetUnusedCodeCount();
        if (unusedCodes == 0)
        {
            AppendLog("No unused credits available. Please purchase a credit in the Settings tab.");
            var result = System.Windows.MessageBox.Show(
                "You need a processing credit to process this file.\n\nWould you like to get one for only 97 cents?",
                "Processing Credit Required",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                SelectedTabIndex = 0;
                _shouldAutoProcessAfterCodePurchase = true;
            }
            return;
        }

        AppendLog($"Using one of your processing credits for this file");

        // Consumed before any encoding starts. Only the verified flag, the message and the removed
        // count are used here.
        var (verified, verifyMessage, _, removedCount) = await _creditService.ConsumeOneCode(VideoPath);
        
        if (!verified)
        {
            AppendLog($"Error: {verifyMessage}");
            SettingsViewModel.UpdateLocalBalance();
            System.Windows.MessageBox.Show(verifyMessage, "Credit Verification Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // A failed verification also arms auto-processing, so a later purchase resumes this
            // run through OnCodePurchased.
            _shouldAutoProcessAfterCodePurchase = true;
            SelectedTabIndex = 0;
            return;
        }

        // The removed count is kept in a field so a message about it can be shown after encoding
        // finishes.
        if (removedCount > 0)
        {
            AppendLog($"Credit verified (removed {removedCount} invalid/used credit(s) from local storage)");
            _invalidCreditsRemovedCount = removedCount;
            SettingsViewModel.UpdateLocalBalance();
        }
        else
        {
            AppendLog($"Credit verified successfully");
            _invalidCreditsRemovedCount = 0;
        }

        try
        {
            ShowConfirmation = false;
            IsProcessing = true;
            HasResultReady = false;
            ProgressValue = 0;
            SelectedTabIndex = 2;

            // The encode uses the current per-finding ranges, not _pendingResult's ranges. A
            // finding's primary range is followed by its additional ranges. Declined findings add
            // nothing.
            var acceptedFindings = FindingsViewModel.Findings.Where(f => f.IsAccepted).ToList();
            var updatedMuteRanges = new List<MuteRange>();
            foreach (var finding in acceptedFindings)
            {
                if (finding.MuteRange != null)
                {
                    updatedMuteRanges.Add(finding.MuteRange);
                }
                updatedMuteRanges.AddRange(finding.AdditionalMuteRanges);
            }

            AppendLog($"Processing {acceptedFindings.Count} accepted matches (declined {FindingsViewModel.Findings.Count - acceptedFindings.Count})");

            // The subtitles are re-parsed from disk. Each finding sets the text of the first block
            // with the same timestamp: the edited text if accepted, the original text if declined.
            // Blocks with no finding keep their parsed text.
            var updatedSubtitleBlocks = _audioFilterService.ParseSubtitles(SubtitlePath);
            foreach (var finding in FindingsViewModel.Findings)
            {
                var block = updatedSubtitleBlocks.FirstOrDefault(b => b.Timestamp == finding.Timestamp);
                if (block != null)
                {
                    block.Text = finding.IsAccepted ? finding.EditedText : finding.OriginalText;
                }
            }

            var outputSubtitlePath = Path.Combine(
                Path.GetDirectoryName(VideoPath) ?? "",
                $"{Path.GetFileNameWithoutExtension(VideoPath)}-output.srt");
            _audioFilterService.SaveSubtitle(updatedSubtitleBlocks, outputSubtitlePath);
            AppendLog($"Output subtitle saved: {outputSubtitlePath}");

            StatusMessage = "Processing file...";
            AppendLog("Starting encoding...");

            // Runs on a pool thread. The progress callback marshals each percentage to the
            // dispatcher for the bound properties.
            await Task.Run(() =>
                _audioFilterService.ProcessVideo(
                    _pendingResult.OutputVideoPath!,
                    VideoPath,
                    updatedMuteRanges,
                    percent =>
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressValue = percent;
                        StatusMessage = $"Processing... {percent:F1}%";
                    })));

            ProgressValue = 100;
            StatusMessage = $"Processing complete! Output saved to: {_pendingResult.OutputVideoPath}";
            AppendLog($"Output file saved: {_pendingResult.OutputVideoPath}");
            AppendLog("=== Processing complete ===\n");

            SettingsViewModel.UpdateLocalBalance();

            // Set after a successful encode so the open commands have a file and a folder. The
            // catch below restores HasResultReady only when an earlier run left a result path.
            ResultVideoPath = _pendingResult.OutputVideoPath;
            ResultFolderPath = Path.GetDirectoryName(_pendingResult.OutputVideoPath) ?? string.Empty;
            HasResultReady = true;

            if (_invalidCreditsRemovedCount > 0)
            {
                // Builds both singular and plural wording. A count of 1 gives "1 credit was
                // attempted", and 2 gives "2 credits were attempted".
                var plural = _invalidCreditsRemovedCount == 1 ? " was" : "s were";
                System.Windows.MessageBox.Show(
                    $"{_invalidCreditsRemovedCount} credit{plural} attempted and identified as unavailable. This can happen if you've imported from another device where the credits were used.",
                    "Successfully used 1 credit",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                _invalidCreditsRemovedCount = 0;
            }

            await Task.Delay(50);
            SelectedTabIndex = 4;
        }
        catch (Exception ex)
        {
            StatusMessage = "Error during video processing.";
            AppendLog($"ERROR: {ex.Message}");
            System.Windows.MessageBox.Show($"An error occurred during processing:\n{ex.Message}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            if (!string.IsNullOrEmpty(ResultVideoPath))
            {
                HasResultReady = true;
            }
        }
        finally
        {
            // Runs on every exit from the try block, re-enabling filtering and clearing the
            // progress bar even after an error.
            IsProcessing = false;
            ProgressValue = 0;
        }
    }

    /// <summary>
    /// Does nothing when the file is missing. Otherwise shell execution opens the file with the
    /// default application for its type.
    /// </summary>
    private void OpenResultVideo()
    {
        if (File.Exists(ResultVideoPath))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ResultVideoPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Could not open video file:\n{ex.Message}",
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    private void OpenResultFolder()
    {
        if (Directory.Exists(ResultFolderPath))
        {
            try
            {
                // The folder path is quoted so a path with spaces reaches explorer.exe as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{ResultFolderPath}\"",
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Could not open folder:\n{ex.Message}",
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Accepting a finding reruns recognition for its segment, just like a text edit does.
    /// </summary>
    private void OnFindingAccepted(object? sender, FindingItem finding)
    {
        _ = ReprocessSegmentAsync(finding);
    }

    /// <summary>
    /// An async void event handler. It runs only when a purchase follows a blocked run that still
    /// has a result, and it clears the flag first so a second purchase event does not start another
    /// run.
    /// </summary>
    private async void OnCodePurchased(object? sender, EventArgs e)
    {
        if (_shouldAutoProcessAfterCodePurchase && _pendingResult != null)
        {
            _shouldAutoProcessAfterCodePurchase = false;
            AppendLog("Code purchased! Automatically proceeding with processing...");
            SelectedTabIndex = 3;
            await Task.Delay(500);
            await ProcessVideoConfirmedAsync();
        }
    }

    /// <summary>
    /// Only EditedText changes matter here. Other property changes on a finding, such as IsAccepted
    /// or the ranges this class assigns, do not start a reprocess.
    /// </summary>
    private void Finding_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FindingItem.EditedText))
        {
            if (sender is FindingItem finding)
            {
                _ = ReprocessSegmentAsync(finding);
            }
        }
    }

    /// <summary>
    /// Recomputes one finding's mute ranges from its edit. Words in the original text but missing
    /// from the edited text are looked up in fresh recognition of that subtitle block's audio. It
    /// returns without doing anything if another reprocess is running or the model is not loaded.
    /// </summary>
    private async Task ReprocessSegmentAsync(FindingItem finding)
    {
        if (_isReprocessingSegment || !_voskService.IsModelLoaded)
            return;

        _isReprocessingSegment = true;
        OnPropertyChanged(nameof(CanProceedWithProcessing));
        
        try
        {
            AppendLog($"Reprocessing Match #{finding.Index} due to text edit...");
            BenchmarkStatus = $"Reprocessing Match #{finding.Index}...";
            AppendLog($"Original text: '{finding.OriginalText}'");
            AppendLog($"Edited text: '{finding.EditedText}'");

            // Words are split on whitespace and reduced to letters, digits, apostrophes and
            // hyphens, then compared ignoring case. Example: original "Oh darn, it's cold" and
            // edited "Oh, it's cold" give the sets {Oh, darn, it's, cold} and {Oh, it's, cold}, so
            // only "darn" is removed.
            var originalWords = finding.OriginalText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(c => char.IsLetterOrDigit(c) || c == '\'' || c == '-').ToArray()))
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var editedWords = finding.EditedText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(c => char.IsLetterOrDigit(c) || c == '\'' || c == '-').ToArray()))
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var removedWords = originalWords.Except(editedWords).ToList();

            // An edit that removes no words, including one that restores the original, leaves the
            // finding with no mute ranges at all.
            if (removedWords.Count == 0)
            {
                finding.MuteRange = null;
                finding.AdditionalMuteRanges.Clear();
                AppendLog("No words to filter in edited text. Mute range cleared.");
                BenchmarkStatus = EstimatedProcessingTime;
                return;
            }

            AppendLog($"Words to filter: {string.Join(", ", removedWords)}");

            // Re-reads the subtitle file and finds the block by exact timestamp text, taking the
            // first match.
            var subtitleBlocks = _audioFilterService.ParseSubtitles(SubtitlePath);
            var block = subtitleBlocks.FirstOrDefault(b => b.Timestamp == finding.Timestamp);
            if (block == null)
            {
                AppendLog("ERROR: Could not find subtitle block for reprocessing.");
                BenchmarkStatus = EstimatedProcessingTime;
                return;
            }

            // The audio window is padded by 0.4 s on each side and clamped at 0. Example: a block
            // from 10.0 to 12.5 s is extracted from 9.6 to 12.9 s.
            var exStart = Math.Max(0, block.StartSeconds - 0.4);
            var exEnd = block.EndSeconds + 0.4;

            var pcm = await Task.Run(() => _ffmpegService.ExtractAudioSegment(VideoPath, exStart, exEnd));
            if (pcm.Length == 0)
            {
                AppendLog("ERROR: Could not extract audio segment.");
                BenchmarkStatus = EstimatedProcessingTime;
                return;
            }

            // Word times come back relative to the start of the extracted segment, which is why
            // exStart is added below.
            var words = await Task.Run(() => _voskService.RecognizeWords(pcm));
            AppendLog($"Recognized {words.Count} words in segment.");
            
            if (words.Count > 0)
            {
                AppendLog($"Vosk words: {string.Join(", ", words.Select(w => w.Word))}");
            }

            var muteRanges = new List<MuteRange>();
            AppendLog($"Searching for words: {string.Join(", ", removedWords)}");
            
            foreach (var removedWord in removedWords)
            {
                // Only exact matches count, ignoring case, and every occurrence in the segment is
                // muted.
                var matches = words.Where(w =>
                    removedWord.Equals(w.Word, StringComparison.OrdinalIgnoreCase)).ToList();

                if (matches.Count > 0)
                    AppendLog($"Found {matches.Count} matches for '{removedWord}'");

                foreach (var (word, ws, we, conf) in matches)
                {
                    // Each word is padded by 0.05 s and the start is clamped at 0. Example: with
                    // exStart 9.6, a word from 1.2 to 1.5 s becomes a mute from 10.75 to 11.15 s.
                    var muteStart = Math.Max(0, exStart + ws - 0.05);
                    var muteEnd = exStart + we + 0.05;
                    muteRanges.Add(new MuteRange(muteStart, muteEnd));
                    AppendLog($"  Mute: {word} from {muteStart:F3} to {muteEnd:F3}");
                }
            }

            // The first range goes into MuteRange and the rest into AdditionalMuteRanges, which is
            // how ProcessVideoConfirmedAsync reads them back.
            if (muteRanges.Count > 0)
            {
                finding.MuteRange = muteRanges[0];
                finding.AdditionalMuteRanges = muteRanges.Skip(1).ToList();
            }
            else
            {
                finding.MuteRange = null;
                finding.AdditionalMuteRanges.Clear();
            }

            AppendLog($"Segment reprocessing complete. Found {muteRanges.Count} mute ranges.");
            BenchmarkStatus = EstimatedProcessingTime;
        }
        catch (Exception ex)
        {
            AppendLog($"ERROR reprocessing segment: {ex.Message}");
            BenchmarkStatus = EstimatedProcessingTime;
        }
        finally
        {
            _isReprocessingSegment = false;
            OnPropertyChanged(nameof(CanProceedWithProcessing));
        }
    }

    /// <summary>
    /// Clearing the pending result makes ProcessVideoConfirmedAsync return at once until a new
    /// preflight runs.
    /// </summary>
    private void CancelProcessing()
    {
        ShowConfirmation = false;
        _pendingResult = null;
        StatusMessage = "Processing cancelled.";
        AppendLog("Processing cancelled by user.");
    }

    /// <summary>
    /// Each message is stamped with the local time, added to the bound log text and appended to
    /// app_debug.log in the application's base directory. File errors are swallowed, so logging
    /// never throws into its callers.
    /// </summary>
    private void AppendLog(string message)
    {
        var logEntry = $"[{DateTime.Now:HH:mm:ss}] {message}\n";
        LogOutput += logEntry;
        
        // Write to debug log file in app directory
        try
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var logFile = Path.Combine(appDir, "app_debug.log");
            File.AppendAllText(logFile, logEntry);
        }
        catch
        {
            // Ignore file write errors
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares with the type's default equality and raises PropertyChanged only on a change. The
    /// return value lets setters raise dependent properties only when the value really changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
