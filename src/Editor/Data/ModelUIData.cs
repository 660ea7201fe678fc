/*
 * Holds one model's details for display (identity, source, context size, byte size, family,
 * format, modification time and per-token prices). The constructor starts every string empty
 * rather than null.
 */
using System;

namespace WelteVia
{
    [Serializable]
    public class ModelUIData
    {
        public string Id;
        public string DisplayName;
        public string Name;
        public ApiSource Source;
        public int ContextTokens;
        public long SizeBytes;
        public string Family;
        public string Format;
        public DateTime ModifiedDate;
        public decimal InputTokenPrice { get; set; }
        public decimal OutputTokenPrice { get; set; }
        public ModelUIData()
        {
            Id = string.Empty;
            DisplayName = string.Empty;
            Name = string.Empty;
            Source = ApiSource.Ollama;
            ContextTokens = 0;
            SizeBytes = 0L;
            Family = string.Empty;
            Format = string.Empty;
            // Starting at DateTime.MinValue means an unset date sorts before any real one.
            ModifiedDate = DateTime.MinValue;
        }
    }
}
