/*
 * Runs one purchase from a modal window. Pay_Click posts a request for one credit to the server in
 * Settings.Default.ServerUrl and reads the JSON answer. When the answer is marked paid and carries
 * at least one non-empty code, it stores the codes and closes the window with a true dialog
 * result. An unpaid answer, or a caught network, timeout or JSON failure, only updates the status
 * text and re-enables the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using AudioFilter.Properties;

namespace AudioFilter.Views
{
    /// <summary>
    /// The modal purchase window: Pay asks the AudioFilter server to sell one credit. Paid, the
    /// bought codes come back joined with '|'; unpaid, the window says so and stays open.
    /// </summary>
    public partial class PayPalPaymentWindow : Window
    {
        /// <summary>
        /// Shared by every window instance; a request running past 60 s ends in a
        /// TaskCanceledException, which the filtered catch below handles.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

        public string GeneratedCode { get; private set; } = string.Empty;
        public bool PaymentSuccessful { get; private set; }

        public PayPalPaymentWindow()
        {
            InitializeComponent();
        }

        private async void Pay_Click(object sender, RoutedEventArgs e)
        {
            // Kept off during the request so a second click cannot start a parallel purchase; it
            // is turned back on at the end when the window stays open.
            PayButton.IsEnabled = false;
            StatusText.Text = "Contacting the payment server...";
            try
            {
                using var response = await Http.PostAsJsonAsync(new Uri(new Uri(Settings.Default.ServerUrl), "api/purchase"), new { quantity = 1 });
                response.EnsureSuccessStatusCode();
                var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
                // Null and empty entries are dropped, so a paid answer whose codes are all blank
                // still counts as unpaid.
                var codes = answer.GetProperty("codes").EnumerateArray().Select(c => c.GetString() ?? "").Where(c => c != "").ToList();
                if (answer.GetProperty("paid").GetBoolean() && codes.Count > 0)
                {
                    GeneratedCode = string.Join("|", codes);
                    PaymentSuccessful = true;
                    DialogResult = true;
                    return;
                }
                StatusText.Text = answer.TryGetProperty("message", out var message)
                    ? message.GetString()
                    : "The payment was not completed.";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                StatusText.Text = $"Could not reach the payment server: {ex.Message}";
            }
            PayButton.IsEnabled = true;
        }
    }
}
