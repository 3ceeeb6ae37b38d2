using AudioFilter.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AudioFilter.Services
{
    /// <summary>
    /// Reads and writes .srt subtitles: a number, a timing line, the text lines and a blank line
    /// per block.
    /// </summary>
    public class SubtitleProcessor
    {
        public List<SubtitleBlock> ParseSubtitleFile(string path)
        {
            var blocks = new List<SubtitleBlock>();
            // ReadAllText drops a byte order mark; CRLF and LF files are read alike.
            string content = File.ReadAllText(path).Replace("\r\n", "\n").Replace('\r', '\n');

            foreach (string chunk in Regex.Split(content, @"\n[ \t]*\n"))
            {
                var lines = chunk.Split('\n').ToList();
                int timingIndex = lines.FindIndex(l => l.Contains("-->"));
                if (timingIndex < 0) continue;

                string timestamp = lines[timingIndex].Trim();
                string[] times = timestamp.Split("-->");
                blocks.Add(new SubtitleBlock
                {
                    Timestamp = timestamp,
                    StartSeconds = ParseTime(times[0]),
                    EndSeconds = ParseTime(times[1]),
                    Text = string.Join("\n", lines.Skip(timingIndex + 1)).Trim('\n')
                });
            }

            return blocks;
        }

        /// <summary>
        /// Parses "HH:MM:SS,mmm" (a '.' before the milliseconds is read too) into seconds.
        /// </summary>
        private static double ParseTime(string value)
        {
            // Anything after the time itself, such as position tags, is ignored.
            string time = value.Trim().Split(' ')[0].Replace(',', '.');
            return TimeSpan.Parse(time, CultureInfo.InvariantCulture).TotalSeconds;
        }

        public string GenerateSubtitleOutput(List<SubtitleBlock> blocks)
        {
            var output = new StringBuilder();
            for (int i = 0; i < blocks.Count; i++)
            {
                output.Append(i + 1).Append('\n');
                output.Append(blocks[i].Timestamp).Append('\n');
                output.Append(blocks[i].Text).Append("\n\n");
            }
            return output.ToString();
        }

        /// <summary>
        /// Removes each whole-word, case-insensitive occurrence of the word or phrase, then folds
        /// the spaces left behind and trims each line.
        /// </summary>
        public string RemoveFilteredWordsFromText(string text, string word)
        {
            string pattern = @"\b" + Regex.Escape(word) + @"\b";
            string removed = Regex.Replace(text, pattern, string.Empty, RegexOptions.IgnoreCase);
            removed = Regex.Replace(removed, @"[ \t]{2,}", " ");
            return string.Join("\n", removed.Trim().Split('\n').Select(l => l.Trim()));
        }
    }
}
