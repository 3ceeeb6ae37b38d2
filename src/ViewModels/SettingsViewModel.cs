/*
 * Backs a settings screen with bindable properties for theme, credit balance, update status and
 * version, plus commands to check the balance, buy credits, check for updates, and export or
 * import credits. Each property setter reports its change through OnPropertyChanged so bound views
 * refresh. UpdateLocalBalance is the shared step that turns CreditService's stored unused-code
 * count into a count, a message and a colour. It runs at construction, again half a second later,
 * after a purchase, after a successful import and after a failed online balance check.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using AudioFilter.Services;
using AudioFilter.Views;
using Microsoft.Win32;
using ThemeMode = AudioFilter.Services.ThemeMode; // WPF has a System.Windows.ThemeMode too

namespace AudioFilter.ViewModels
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        private bool _isDarkMode;
        
        public bool IsDarkMode
        {
            get => _isDarkMode;
            set
            {
                // The equality guard means assigning the current value raises no notification and
                // does not reapply the theme.
                if (_isDarkMode != value)
                {
                    _isDarkMode = value;
                    OnPropertyChanged(nameof(IsDarkMode));
                    // The theme is applied only after the property notification, so bound controls
                    // see the new flag first.
                    _themeService.SetTheme(value ? ThemeMode.Dark : ThemeMode.Light);
                }
            }
        }

        private string _email = string.Empty;
        /// <summary>
        /// The placeholder text and grey colour are replaced by UpdateLocalBalance during
        /// construction, before any view reads them.
        /// </summary>
        private string _balanceStatus = "Enter email to check balance";
        private string _updateStatus = string.Empty;
        private string _balanceStatusColor = "#CCCCCC";
        
        private readonly ThemeService _themeService;
        private readonly CreditService _creditService;
        private bool _isCheckingBalance;
        private int _unusedCodesCount = 0;
        private bool _isCheckingUpdate = false; // Local flag for manual check
        public event EventHandler CodePurchased; // Event for MainViewModel to subscribe
        
        public string Email
        {
            get => _email;
            // Unlike IsDarkMode, these setters notify on every assignment, even when the value is
            // unchanged.
            set { _email = value; OnPropertyChanged(nameof(Email)); }
        }
        
        public string BalanceStatus
        {
            get => _balanceStatus;
            set { _balanceStatus = value; OnPropertyChanged(nameof(BalanceStatus)); }
        }
        
        public string BalanceStatusColor
        {
            get => _balanceStatusColor;
            set { _balanceStatusColor = value; OnPropertyChanged(nameof(BalanceStatusColor)); }
        }
        
        public string UpdateStatus
        {
            get => _updateStatus;
            set { _updateStatus = value; OnPropertyChanged(nameof(UpdateStatus)); }
        }
        
        public bool IsCheckingBalance
        {
            get => _isCheckingBalance;
            set { _isCheckingBalance = value; OnPropertyChanged(nameof(IsCheckingBalance)); }
        }

        public bool IsCheckingUpdate
        {
            get => _isCheckingUpdate;
            set { _isCheckingUpdate = value; OnPropertyChanged(nameof(IsCheckingUpdate)); }
        }

        public int UnusedCodesCount
        {
            get => _unusedCodesCount;
            set { _unusedCodesCount = value; OnPropertyChanged(nameof(UnusedCodesCount)); }
        }
        
        public string AppVersion => VersionChecker.InstalledVersion;

        public ICommand CheckBalanceCommand { get; }
        public ICommand BuyCodeCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand ExportCreditsCommand { get; }
        public ICommand ImportCreditsCommand { get; }
        
        public SettingsViewModel(ThemeService themeService, CreditService creditService)
        {
            _themeService = themeService;
            _creditService = creditService;
            // This assigns the backing field directly, skipping the setter, so construction
            // neither raises a notification nor calls SetTheme again.
            _isDarkMode = _themeService.CurrentTheme == ThemeMode.Dark;
            
            // The async lambdas await the service calls; the view learns that work is in progress
            // only through IsCheckingBalance and IsCheckingUpdate.
            CheckBalanceCommand = new RelayCommand(async () => await CheckBalanceAsync());
            BuyCodeCommand = new RelayCommand(BuyCredit);
            CheckForUpdatesCommand = new RelayCommand(async () => await CheckForUpdatesManualAsync());
            ExportCreditsCommand = new RelayCommand(ExportCredits);
            ImportCreditsCommand = new RelayCommand(async () => await ImportCreditsAsync());
            
            // Load saved balance from local codes
            UpdateLocalBalance();
            
            // Refresh again after a short delay (timing issue on some PCs)
            Task.Run(async () =>
            {
                // After the delay, the code continues on a thread-pool thread, so the refresh is
                // sent through the dispatcher to run on the UI thread that owns the bound view.
                await Task.Delay(500);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateLocalBalance();
                });
            });
        }
        
        private async Task CheckBalanceAsync()
        {
            IsCheckingBalance = true;
            BalanceStatus = "Checking balance...";
            
            // Email is passed as entered, including when empty; the service decides how to report
            // that.
            var (success, codeCount, message) = await _creditService.CheckBalanceAsync(Email);
            
            IsCheckingBalance = false;
            // The service's message is shown first, but on failure UpdateLocalBalance overwrites
            // it and the colour with the locally stored count.
            BalanceStatus = message;
            
            if (success)
            {
                UnusedCodesCount = codeCount;
                // For example, a count of 0 on a successful check shows red (#F44336), and 2 shows
                // green (#4CAF50).
                BalanceStatusColor = codeCount > 0 ? "#4CAF50" : "#F44336";
            }
            else
            {
                UpdateLocalBalance();
            }
        }
        
        private async Task CheckForUpdatesManualAsync()
        {
             IsCheckingUpdate = true;
             UpdateStatus = "Checking for updates...";
             
             // A true result means the installed version is current; on false, the status text is
             // cleared rather than given a message.
             var upToDate = await VersionChecker.CheckAndEnforceAsync();
             
             IsCheckingUpdate = false;
             
             if (upToDate)
             {
                 UpdateStatus = "You are up to date!";
             } else {
                 UpdateStatus = string.Empty;
             }
        }
        
        private void BuyCredit()
        {
            // Always use modal window
            OpenBuyCreditsWindow();
        }
        
        public void OpenBuyCreditsWindow()
        {
            try
            {
                var buyWindow = new PayPalPaymentWindow
                {
                    Owner = Application.Current.MainWindow
                };
                
                // ShowDialog blocks until the window closes and returns a nullable bool, so the
                // check below compares it with true.
                var result = buyWindow.ShowDialog();
                
                // Check if payment was successful and we have codes
                if (result == true && buyWindow.PaymentSuccessful && !string.IsNullOrEmpty(buyWindow.GeneratedCode))
                {
                    // Split codes by '|' and save each one
                    var codes = buyWindow.GeneratedCode.Split('|', StringSplitOptions.RemoveEmptyEntries);
                    // For example, "A|B||C" yields A, B and C, because the empty entry between the
                    // two separators is dropped; each code is saved with the flag set to true.
                    foreach (var code in codes)
                    {
                        _creditService.SaveUsageCode(code, true);
                    }
                    
                    // Update balance
                    UpdateLocalBalance();

                    // Notify MainViewModel, which resumes processing after a purchase from its prompt
                    CodePurchased?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating or showing the window, or from saving the codes,
                // ends up here, so CodePurchased is not raised in that case.
                MessageBox.Show($"Error opening payment window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        public void UpdateLocalBalance()
        {
            // The count is read from the service once; the branches below then read the property
            // back rather than calling the service again.
            UnusedCodesCount = _creditService.GetUnusedCodeCount();
            if (UnusedCodesCount > 0)
            {
                // The suffix handles plurals: 1 gives "You have 1 unused credit" and 3 gives "You
                // have 3 unused credits".
                BalanceStatus = $"You have {UnusedCodesCount} unused credit{(UnusedCodesCount == 1 ? "" : "s")}";
                BalanceStatusColor = "#4CAF50"; // Green
            }
            else
            {
                BalanceStatus = "No credits available";
                BalanceStatusColor = "#F44336"; // Red
            }
        }
        
        private void ExportCredits()
        {
            try
            {
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Filter = "Credits File (*.credits)|*.credits|Text File (*.txt)|*.txt",
                    DefaultExt = ".credits",
                    FileName = "my-credits.credits",
                    Title = "Export Credits"
                };

                // Cancelling the dialog returns false, and nothing is exported or shown.
                if (saveDialog.ShowDialog() == true)
                {
                    // The service reports its outcome as a tuple; only the success flag and
                    // message drive the feedback below.
                    var (success, message, exportedCount) = _creditService.ExportCreditsToFile(saveDialog.FileName);
                    
                    if (success)
                    {
                        MessageBox.Show(message, "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(message, "Export Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exporting credits: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private async Task ImportCreditsAsync()
        {
            try
            {
                OpenFileDialog openDialog = new OpenFileDialog
                {
                    Filter = "Credits File (*.credits)|*.credits|Text File (*.txt)|*.txt|All Files (*.*)|*.*",
                    DefaultExt = ".credits",
                    Title = "Import Credits"
                };

                if (openDialog.ShowDialog() == true)
                {
                    // The service returns counts alongside the message, but only success and
                    // message are used here.
                    var (success, message, importedCount, duplicateCount) = await _creditService.ImportCreditsFromFile(openDialog.FileName);
                    
                    if (success)
                    {
                        // Update balance
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The refresh goes through the dispatcher so it runs on the UI thread
                            // wherever the await resumed.
                            UpdateLocalBalance();
                        });
                        
                        MessageBox.Show(message, "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // On failure the balance is not refreshed, so the displayed count stays as
                        // it was before the import.
                        MessageBox.Show(message, "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog or the import service are shown as an error box, and
                // the balance is left unchanged.
                MessageBox.Show($"Error importing credits: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call makes raising a change harmless when no view has
            // subscribed yet.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
