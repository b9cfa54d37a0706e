/*
 * Plain data types passed between the caller and ImageCompressionService. Options configure a run,
 * and each job pairs a source file with its output path. A progress snapshot is reported after
 * every job, a summary is returned at the end, and an item result describes one file. Apart from
 * default values they hold no logic.
 */
using System;

namespace WindowsFormsApp1
{
    internal enum InputKind
    {
        Folder,
        SingleFile
    }

    internal enum OutputImageFormat
    {
        KeepOriginal,
        Webp
    }

    internal sealed class CompressionOptions
    {
        /// <summary>
        /// The service clamps this to 1..100. Higher keeps more quality and lower compresses
        /// harder. Files over 1 MiB get 10 subtracted, so the default 80 becomes 70 for them.
        /// </summary>
        public int CompressionRate { get; set; } = 80;

        public bool OverwriteOriginal { get; set; }

        public bool KeepSmallerOnly { get; set; } = true;

        public OutputImageFormat OutputFormat { get; set; }

        public string OutputRoot { get; set; } = string.Empty;

        /// <summary>
        /// Zero or negative leaves this side unconstrained, and images are only ever shrunk, never
        /// enlarged.
        /// </summary>
        public int ResizeTargetWidth { get; set; }

        public int ResizeTargetHeight { get; set; }

        public long ResizeThresholdBytes { get; set; } = 1024L * 1024L;
    }

    internal sealed class CompressionJob
    {
        public string SourcePath { get; set; } = string.Empty;

        public string TargetPath { get; set; } = string.Empty;

        public string RelativePath { get; set; } = string.Empty;

        public int? TargetWidth { get; set; }
    }

    internal sealed class CompressionProgress
    {
        /// <summary>
        /// The counts and byte totals here are running sums up to and including the job named in
        /// LastFile.
        /// </summary>
        public int Processed { get; set; }

        public int Total { get; set; }

        public int SuccessCount { get; set; }

        public int FailureCount { get; set; }

        public string LastFile { get; set; } = string.Empty;

        public long BytesBefore { get; set; }

        public long BytesAfter { get; set; }

        public CompressionItemResult LastItemResult { get; set; }
    }

    internal sealed class CompressionSummary
    {
        public int TotalCount { get; set; }

        public int SuccessCount { get; set; }

        public int FailureCount { get; set; }

        public long BytesBefore { get; set; }

        public long BytesAfter { get; set; }

        /// <summary>
        /// CompressAsync overwrites this default once the last job is done.
        /// </summary>
        public DateTime FinishedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Holds at most the first 20 per-file error messages, one per line.
        /// </summary>
        public string ErrorDetails { get; set; } = string.Empty;
    }

    internal sealed class CompressionItemResult
    {
        public string SourcePath { get; set; } = string.Empty;

        public string TargetPath { get; set; } = string.Empty;

        public long BytesBefore { get; set; }

        public long BytesAfter { get; set; }

        public int OriginalWidth { get; set; }

        public int OriginalHeight { get; set; }

        public int OutputWidth { get; set; }

        public int OutputHeight { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// True when the output holds the source bytes unchanged. That happens when the file was
        /// under the skip size, or when re-encoding did not make it smaller and KeepSmallerOnly was
        /// on.
        /// </summary>
        public bool KeptOriginal { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;
    }
}
