using AudioFilter.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AudioFilter.Services
{
    /// <summary>
    /// Holds the built-in filter words and the user's custom words. Which words are on, and the
    /// custom words, are saved to filters.json in the user's AudioFilter application-data folder.
    /// A word is found by its text and category, so objects from an earlier load still work.
    /// </summary>
    public class FilterManager
    {
        private static readonly Dictionary<FilterCategory, string[]> BuiltInWords = new()
        {
            [FilterCategory.Profanity] = new[] { "damn", "hell", "shit", "fuck", "bitch", "bastard", "ass", "crap" },
            [FilterCategory.Sexual] = new[] { "sex", "sexy", "porn", "horny", "boobs" },
            [FilterCategory.Racial] = new[] { "gook", "wetback", "redneck", "honky" },
            [FilterCategory.Religious] = new[] { "god", "jesus", "christ", "goddamn", "oh my god" }
        };

        private readonly string _filePath;
        private List<FilterWord> _filters = new();

        public FilterManager()
        {
            _filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AudioFilter", "filters.json");
            LoadFilters();
        }

        /// <summary>
        /// Rebuilds the list from the built-in words and applies the saved choices.
        /// </summary>
        public void LoadFilters()
        {
            // Every load starts from the built-in words, all on, so a missing or partial
            // filters.json still gives the full built-in list.
            _filters = BuiltInWords
                .SelectMany(c => c.Value.Select(w => new FilterWord { Word = w, Category = c.Key, IsEnabled = true, IsBuiltIn = true }))
                .ToList();

            if (!File.Exists(_filePath)) return;

            var saved = JsonSerializer.Deserialize<List<FilterWord>>(File.ReadAllText(_filePath)) ?? new();
            foreach (var word in saved)
            {
                // Saved entries are matched by text and category, not by object, so a saved choice
                // reaches the fresh built-in objects.
                var existing = Find(word.Word, word.Category);
                if (existing != null)
                {
                    existing.IsEnabled = word.IsEnabled;
                }
                else if (!word.IsBuiltIn)
                {
                    _filters.Add(new FilterWord { Word = word.Word, Category = FilterCategory.Custom, IsEnabled = word.IsEnabled });
                }
            }
        }

        public List<FilterWord> GetAllFilters() => _filters.ToList();

        public List<string> GetEnabledFilterWords() => _filters.Where(f => f.IsEnabled).Select(f => f.Word).ToList();

        /// <summary>
        /// The passed object may be from an earlier load, so the live entry is looked up again; an
        /// unknown word changes nothing and nothing is saved.
        /// </summary>
        public void UpdateFilterEnabled(FilterWord filter, bool enabled)
        {
            var existing = Find(filter.Word, filter.Category);
            if (existing == null) return;
            existing.IsEnabled = enabled;
            Save();
        }

        public void AddCustomFilter(string word)
        {
            // Matching is exact and case-sensitive, so the caller must normalise the word first or
            // near-duplicates are kept.
            if (Find(word, FilterCategory.Custom) != null) return;
            _filters.Add(new FilterWord { Word = word, Category = FilterCategory.Custom, IsEnabled = true });
            Save();
        }

        public void RemoveCustomFilter(FilterWord filter)
        {
            // The built-in check keeps this from removing a built-in word, even if one is passed
            // in.
            _filters.RemoveAll(f => !f.IsBuiltIn && f.Category == filter.Category && f.Word == filter.Word);
            Save();
        }

        private FilterWord? Find(string word, FilterCategory category) =>
            _filters.FirstOrDefault(f => f.Category == category && f.Word == word);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Every word is written, built-in ones too, so their on/off state survives a restart.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_filters));
        }
    }
}
