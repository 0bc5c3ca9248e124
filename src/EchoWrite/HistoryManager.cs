using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace EchoWrite
{
    /// <summary>
    /// A pasted result kept in the history
    /// </summary>
    public class HistoryItem
    {
        /// <summary>The text that was pasted.</summary>
        public string Content { get; set; } = string.Empty;

        /// <summary>How it was made: "Transcription", "Translation" or "Custom: name".</summary>
        public string Mode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Keeps the pasted results, newest first, in history.json under %LocalAppData%/EchoWrite
    /// </summary>
    public class HistoryManager
    {
        private readonly string _historyFilePath;
        private readonly List<HistoryItem> _items = new List<HistoryItem>();
        private readonly object _lock = new object();

        /// <summary>
        /// Raised after an entry is added or the history is cleared.
        /// </summary>
        public event EventHandler HistoryChanged;

        /// <summary>
        /// Reads back the saved history.
        /// </summary>
        public HistoryManager()
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            Directory.CreateDirectory(appDataPath);
            _historyFilePath = Path.Combine(appDataPath, "history.json");

            try
            {
                if (File.Exists(_historyFilePath))
                {
                    _items = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(_historyFilePath)) ?? _items;
                }
            }
            catch (Exception)
            {
                // Unreadable history: start empty
            }
        }

        /// <summary>
        /// Adds a result at the top and saves the history. Safe to call from a worker thread.
        /// </summary>
        public void AddEntry(string content, string mode)
        {
            lock (_lock)
            {
                _items.Insert(0, new HistoryItem { Content = content, Mode = mode });
                Save();
            }
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns a copy of the entries, newest first.
        /// </summary>
        public List<HistoryItem> GetHistory()
        {
            lock (_lock)
            {
                return new List<HistoryItem>(_items);
            }
        }

        /// <summary>
        /// Removes every entry and saves the empty history.
        /// </summary>
        public void ClearHistory()
        {
            lock (_lock)
            {
                _items.Clear();
                Save();
            }
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            File.WriteAllText(_historyFilePath, JsonSerializer.Serialize(_items));
        }
    }
}
