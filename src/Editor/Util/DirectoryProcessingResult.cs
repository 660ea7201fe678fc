using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelteVia
{
    /// <summary>
    /// This is a struct, so copies share the same StringBuilder and List but not the counters.
    /// default() leaves both reference fields null, so use the constructor.
    /// </summary>
    internal struct DirectoryProcessingResult
    {
        public StringBuilder AggregatedContent;
        public long TotalSize;
        public int FileCount; // Number of files successfully added
        public List<(string relativePath, long size)> ConstituentFiles; // Details of files successfully added
        public int NextFileNumber; // The file number for the *next* file to be processed in a sequence

        // Constructor for convenience
        public DirectoryProcessingResult(bool init, int startingFileNumber = 1) // init is just to differentiate from default()
        {
            AggregatedContent = new StringBuilder();
            TotalSize = 0;
            FileCount = 0;
            ConstituentFiles = new List<(string, long)>();
            NextFileNumber = startingFileNumber;
        }
    }
}
