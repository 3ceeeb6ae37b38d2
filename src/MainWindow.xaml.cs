/*
 * Builds the processing services and the main view model when the window is created, then passes
 * tab, navigation and scroll events on to that view model. The theme and credit services are read
 * from application resources, so App.OnStartup must store them before this window is constructed.
 * The view model's asynchronous setup waits until the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AudioFilter.Services;
using AudioFilter.ViewModels;

namespace AudioFilter
{
    public partial class MainWindow : Window
    {
        private MainViewModel? _viewModel;

        public MainWindow()
        {
            InitializeComponent();

            var ffmpegService = new FFmpegService();
            var voskService = new VoskService();
            var subtitleProcessor = new SubtitleProcessor();
            var filterManager = new FilterManager();
            // The FFmpeg, Vosk and filter manager instances are shared by the filter service and
            // the view model.
            var audioFilterService = new AudioFilterService(ffmpegService, voskService, subtitleProcessor, filterManager);
            var themeService = (ThemeService)Application.Current.Resources["ThemeService"];
            var creditService = (CreditService)Application.Current.Resources["CreditService"];

            _viewModel = new MainViewModel(ffmpegService, voskService, audioFilterService, filterManager, themeService, creditService);
            DataContext = _viewModel;

            Loaded += async (s, e) => await _viewModel.InitializeAsync();
        }

        public void NavigateToSettingsTab(bool startDownload = false, bool startPurchase = false)
        {
            // Does nothing if called before the constructor has set the view model.
            if (_viewModel == null) return;

            _viewModel.SelectedTabIndex = 0; // Settings is the first tab

            // Download wins: when both flags are true, only the download link opens, through the
            // shell's default handler.
            if (startDownload)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://downloads.example/apk-releases/audiofilter/AudioFilter.exe", UseShellExecute = true });
            }
            else if (startPurchase)
            {
                _viewModel.SettingsViewModel.OpenBuyCreditsWindow();
            }
        }

        private void SettingsTab_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.SettingsViewModel.UpdateLocalBalance();
            }
        }

        private void SettingsTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TabItem tabItem && tabItem.IsVisible)
            {
                if (DataContext is MainViewModel vm)
                {
                    // The balance is refreshed on first load and again each time the tab becomes
                    // visible.
                    vm.SettingsViewModel.UpdateLocalBalance();
                }
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Delta is positive when the wheel rolls away from the user, often 120 per notch,
                // so one notch moves the view up 120 units. Marking the event handled keeps nested
                // controls from also scrolling.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }
    }
}
