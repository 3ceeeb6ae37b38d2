using AudioFilter.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace AudioFilter.Services
{
    /// <summary>
    /// Keeps the user's unused processing credit codes, one a line, in credits.txt in the user's
    /// AudioFilter application-data folder. Only the AudioFilter server can make a code valid.
    /// </summary>
    public class CreditService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string _codesPath;

        public CreditService()
        {
            _codesPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AudioFilter", "credits.txt");
        }

        public int GetUnusedCodeCount() => LoadCodes().Count;

        /// <summary>
        /// Stores an unused code once; a code saved as not unused is taken out of the store.
        /// </summary>
        public void SaveUsageCode(string code, bool isUnused)
        {
            var codes = LoadCodes();
            if (isUnused && !codes.Contains(code))
                codes.Add(code);
            else if (!isUnused)
                codes.Remove(code);
            SaveCodes(codes);
        }

        public (bool success, string message, int exportedCount) ExportCreditsToFile(string path)
        {
            var codes = LoadCodes();
            if (codes.Count == 0)
                return (false, "There are no unused credits to export.", 0);

            File.WriteAllLines(path, codes);
            return (true, $"Exported {codes.Count} credit(s) to {path}.", codes.Count);
        }

        public async Task<(bool success, string message, int importedCount, int duplicateCount)> ImportCreditsFromFile(string path)
        {
            var fileCodes = ReadCodes(await File.ReadAllLinesAsync(path));
            if (fileCodes.Count == 0)
                return (false, "The file contains no credits.", 0, 0);

            int imported = StoreNewCodes(fileCodes);
            int duplicates = fileCodes.Count - imported;
            return (true, $"Imported {imported} credit(s); {duplicates} were already stored.", imported, duplicates);
        }

        /// <summary>
        /// Asks the server for the unused codes bought with this email and stores the new ones.
        /// </summary>
        public async Task<(bool success, int codeCount, string message)> CheckBalanceAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return (false, 0, "Please enter the email address you bought your credits with.");

            try
            {
                var url = new Uri(new Uri(Settings.Default.ServerUrl), $"api/credits?email={Uri.EscapeDataString(email.Trim())}");
                var answer = await Http.GetFromJsonAsync<JsonElement>(url);
                var codes = answer.GetProperty("codes").EnumerateArray().Select(c => c.GetString() ?? "").Where(c => c != "").ToList();
                StoreNewCodes(codes);

                int count = GetUnusedCodeCount();
                return codes.Count == 0
                    ? (true, count, $"No credits found for {email.Trim()}.")
                    : (true, count, $"You have {count} unused credit{(count == 1 ? "" : "s")}");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                return (false, 0, $"Could not check your balance: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the server to spend the stored codes one by one. A refused code is removed and
        /// counted; the first accepted one is spent and removed.
        /// </summary>
        public async Task<(bool verified, string message, string? code, int removedCount)> ConsumeOneCode(string videoPath)
        {
            int removed = 0;
            foreach (var code in LoadCodes())
            {
                bool valid;
                try
                {
                    var url = new Uri(new Uri(Settings.Default.ServerUrl), "api/credits/consume");
                    using var response = await Http.PostAsJsonAsync(url, new { code, file = Path.GetFileName(videoPath) });
                    response.EnsureSuccessStatusCode();
                    valid = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("valid").GetBoolean();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
                {
                    return (false, $"Could not reach the credit server to verify your credit: {ex.Message}", null, removed);
                }

                SaveUsageCode(code, false);
                if (valid)
                    return (true, "Credit verified.", code, removed);
                removed++;
            }

            return (false, removed > 0
                ? $"None of your credits could be verified; {removed} unavailable credit(s) were removed. Please buy a new credit."
                : "No credits available. Please buy a credit in the Settings tab.", null, removed);
        }

        /// <summary>
        /// Adds the codes that are not stored yet, writing the store once; returns how many were new.
        /// </summary>
        private int StoreNewCodes(List<string> codes)
        {
            var stored = LoadCodes();
            int added = 0;
            foreach (var code in codes)
            {
                if (stored.Contains(code)) continue;
                stored.Add(code);
                added++;
            }
            if (added > 0)
                SaveCodes(stored);
            return added;
        }

        private void SaveCodes(List<string> codes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_codesPath)!);
            File.WriteAllLines(_codesPath, codes);
        }

        private List<string> LoadCodes() =>
            File.Exists(_codesPath) ? ReadCodes(File.ReadAllLines(_codesPath)) : new List<string>();

        private static List<string> ReadCodes(IEnumerable<string> lines) =>
            lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }
}
