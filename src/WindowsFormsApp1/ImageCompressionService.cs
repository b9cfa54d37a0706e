/*
 * Compresses PNG and JPEG images with Magick.NET in three stages that a caller runs in order.
 * CollectImageFiles finds the inputs. BuildJobs decides each output path, either mirroring the
 * input tree under OutputRoot or writing next to the source. CompressAsync then processes the jobs
 * one at a time on the thread pool and reports progress after each. Inside CompressOne, files
 * under 100 KiB are copied or left as they are, and the rest are resized, stripped and re-encoded,
 * with in-place writes going through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;

namespace WindowsFormsApp1
{
    internal sealed class ImageCompressionService
    {
        /// <summary>
        /// Compared case-insensitively, so photo.JPG is picked up too. Only these three extensions
        /// ever enter a job list.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png",
            ".jpg",
            ".jpeg"
        };

        /// <summary>
        /// Files of positive size below 100 KiB (102400 bytes) are not re-encoded at all.
        /// </summary>
        private const long SkipCompressionThresholdBytes = 100L * 1024L;
        /// <summary>
        /// Above 1 MiB the compression rate is lowered by LargeImageRateReduction, so big files are
        /// squeezed harder.
        /// </summary>
        private const long LargeImageThresholdBytes = 1024L * 1024L;
        private const int LargeImageRateReduction = 10;

        /// <summary>
        /// For SingleFile, returns the path itself if it exists with a supported extension; for
        /// Folder, returns every supported file in the tree, recursively. A blank path, a missing
        /// file or folder, or an unsupported file yields an empty list rather than an exception.
        /// </summary>
        public IReadOnlyList<string> CollectImageFiles(string inputPath, InputKind inputKind)
        {
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                return Array.Empty<string>();
            }

            if (inputKind == InputKind.SingleFile)
            {
                return File.Exists(inputPath) && IsSupported(inputPath)
                    ? new[] { inputPath }
                    : Array.Empty<string>();
            }

            if (!Directory.Exists(inputPath))
            {
                return Array.Empty<string>();
            }

            // ToList materialises the enumeration so later stages see a fixed list. The order is
            // whatever the file system returns.
            return Directory.EnumerateFiles(inputPath, "*.*", SearchOption.AllDirectories)
                .Where(IsSupported)
                .ToList();
        }

        /// <summary>
        /// Maps each source to one CompressionJob in input order. With OverwriteOriginal the output
        /// goes beside the source, under the same name or with .webp. Otherwise it goes under
        /// OutputRoot at the same relative path. Example: input C:\in, source C:\in\sub\a.png, root
        /// D:\out and WebP give D:\out\sub\a.webp.
        /// </summary>
        public IReadOnlyList<CompressionJob> BuildJobs(
            IEnumerable<string> sourceFiles,
            InputKind inputKind,
            string inputPath,
            CompressionOptions options)
        {
            var jobs = new List<CompressionJob>();
            // Holds the WebP targets already handed out, compared ignoring case.
            var webpTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot so a lazy sequence is enumerated only once.
            foreach (var sourcePath in sourceFiles.ToList())
            {
                var targetPath = options.OverwriteOriginal
                    ? BuildOverwritePath(sourcePath, options)
                    : BuildMirrorPath(sourcePath, inputKind, inputPath, options.OutputRoot, options.OutputFormat);
                // a.png and a.jpg both map to a.webp; a later one keeps its source extension in
                // the name (a.jpg.webp), so one output does not replace the other.
                if (options.OutputFormat == OutputImageFormat.Webp && !webpTargets.Add(targetPath))
                {
                    // Path.ChangeExtension swaps .webp for .jpg.webp, giving out\a.jpg.webp. This
                    // renamed path is not added to the set.
                    targetPath = Path.ChangeExtension(targetPath, Path.GetExtension(sourcePath) + ".webp");
                }

                jobs.Add(new CompressionJob
                {
                    SourcePath = sourcePath,
                    TargetPath = targetPath,
                    RelativePath = GetRelativePath(sourcePath, inputKind, inputPath)
                });
            }

            return jobs;
        }

        /// <summary>
        /// Runs the jobs strictly one after another, awaiting each CompressOne call before the next
        /// one starts. Cancellation is checked before each job. A job already running therefore
        /// finishes, and the OperationCanceledException then leaves the loop without producing a
        /// summary.
        /// </summary>
        public async Task<CompressionSummary> CompressAsync(
            IReadOnlyList<CompressionJob> jobs,
            CompressionOptions options,
            IProgress<CompressionProgress> progress,
            CancellationToken cancellationToken)
        {
            var summary = new CompressionSummary { TotalCount = jobs.Count };
            var errorList = new List<string>();

            for (var index = 0; index < jobs.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var job = jobs[index];
                try
                {
                    // Task.Run keeps the Magick.NET decoding and encoding off the calling thread.
                    var itemResult = await Task.Run(() => CompressOne(job, options), cancellationToken);
                    // Failed items still add their original size to both totals, because
                    // CompressOne returns BytesAfter equal to BytesBefore on failure. The
                    // saved-bytes difference is therefore unaffected.
                    summary.BytesBefore += itemResult.BytesBefore;
                    summary.BytesAfter += itemResult.BytesAfter;

                    if (itemResult.Success)
                    {
                        summary.SuccessCount++;
                    }
                    else
                    {
                        summary.FailureCount++;
                        // Only failures go to the error list. Skipped small files count as
                        // successes, so their note is not collected.
                        errorList.Add(itemResult.ErrorMessage);
                    }

                    // Each report is a new object, so a Progress<T> handler that runs later on
                    // another thread sees this job's values and not later ones.
                    progress?.Report(new CompressionProgress
                    {
                        Processed = index + 1,
                        Total = jobs.Count,
                        SuccessCount = summary.SuccessCount,
                        FailureCount = summary.FailureCount,
                        BytesBefore = summary.BytesBefore,
                        BytesAfter = summary.BytesAfter,
                        LastFile = job.SourcePath,
                        LastItemResult = itemResult
                    });
                }
                catch (Exception ex)
                {
                    // Reached when CompressOne throws outside its own try, for example
                    // MagickImageInfo failing on an unreadable small file, or when Task.Run itself
                    // throws. The byte sizes are unknown, so 0 goes into this item.
                    summary.FailureCount++;
                    var itemResult = new CompressionItemResult
                    {
                        SourcePath = job.SourcePath,
                        BytesBefore = 0,
                        BytesAfter = 0,
                        Success = false,
                        ErrorMessage = $"{job.SourcePath} => {ex.Message}"
                    };
                    errorList.Add(itemResult.ErrorMessage);

                    progress?.Report(new CompressionProgress
                    {
                        Processed = index + 1,
                        Total = jobs.Count,
                        SuccessCount = summary.SuccessCount,
                        FailureCount = summary.FailureCount,
                        BytesBefore = summary.BytesBefore,
                        BytesAfter = summary.BytesAfter,
                        LastFile = job.SourcePath,
                        LastItemResult = itemResult
                    });
                }
            }

            // Caps the details at 20 messages, while SuccessCount and FailureCount still count
            // every job.
            summary.ErrorDetails = string.Join(Environment.NewLine, errorList.Take(20));
            summary.FinishedAt = DateTime.Now;
            return summary;
        }

        /// <summary>
        /// Processes one job. Any exception from loading, encoding or moving files becomes a result
        /// with Success false instead of propagating. The order is: measure the source, prepare the
        /// output folder, handle the small-file skip, then encode to either the final path or a
        /// .tmp file and apply the KeepSmallerOnly rule.
        /// </summary>
        private static CompressionItemResult CompressOne(CompressionJob job, CompressionOptions options)
        {
            var sourceInfo = new FileInfo(job.SourcePath);
            // A missing source gives size 0, which bypasses both the skip rule and the
            // KeepSmallerOnly comparisons.
            var beforeSize = sourceInfo.Exists ? sourceInfo.Length : 0L;
            var targetDirectory = Path.GetDirectoryName(job.TargetPath);
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            var sourceExtension = Path.GetExtension(job.SourcePath) ?? string.Empty;
            var tempTargetPath = job.TargetPath + ".tmp";
            // In-place writing applies when overwriting originals, and also when a mirror path
            // lands on the source itself (KeepOriginal format with OutputRoot equal to the input
            // folder). Writing to a .tmp first keeps the original intact until the result is known
            // to be wanted.
            var overwriteTarget = options.OverwriteOriginal || string.Equals(job.SourcePath, job.TargetPath, StringComparison.OrdinalIgnoreCase);
            var compressionOutputPath = overwriteTarget ? tempTargetPath : job.TargetPath;
            // Example: rate 80 on a 2 MiB file becomes 70, and rate 5 becomes 1 through the
            // Math.Max floor rather than -5.
            var effectiveRate = beforeSize > LargeImageThresholdBytes
                ? Math.Max(1, options.CompressionRate - LargeImageRateReduction)
                : options.CompressionRate;

            // Zero sizes are excluded, so empty or missing files go through the try block below,
            // where a load failure is reported as a failed item.
            if (beforeSize > 0 && beforeSize < SkipCompressionThresholdBytes)
            {
                // Reads the image's properties only to fill the dimension fields. This call sits
                // outside the try, so an unreadable small file throws to CompressAsync's catch.
                var info = new MagickImageInfo(job.SourcePath);
                var skippedTargetPath = GetSkipTargetPath(job, options, overwriteTarget);

                // A skip target that is the source itself needs no copy: when overwriting, or in
                // WebP mirror mode with the output root set to the input folder.
                if (!string.Equals(skippedTargetPath, job.SourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    var skippedDirectory = Path.GetDirectoryName(skippedTargetPath);
                    if (!string.IsNullOrWhiteSpace(skippedDirectory))
                    {
                        Directory.CreateDirectory(skippedDirectory);
                    }

                    File.Copy(job.SourcePath, skippedTargetPath, overwrite: true);
                }

                // BytesAfter equals BytesBefore, so skipped files add nothing to the saved total.
                // The message is informational only, since Success is true.
                return new CompressionItemResult
                {
                    SourcePath = job.SourcePath,
                    TargetPath = skippedTargetPath,
                    BytesBefore = beforeSize,
                    BytesAfter = beforeSize,
                    OriginalWidth = (int)info.Width,
                    OriginalHeight = (int)info.Height,
                    OutputWidth = (int)info.Width,
                    OutputHeight = (int)info.Height,
                    Success = true,
                    KeptOriginal = true,
                    ErrorMessage = "小于100KB，按规则跳过压缩。"
                };
            }

            try
            {
                int originalWidth;
                int originalHeight;
                int outputWidth;
                int outputHeight;

                // The image is disposed as soon as the output is written, before any file is moved
                // or compared.
                using (var image = new MagickImage(job.SourcePath))
                {
                    originalWidth = (int)image.Width;
                    originalHeight = (int)image.Height;

                    // Output dimensions are read after resizing, so they equal the original
                    // dimensions when no resize happened.
                    ApplyResizeIfNeeded(image, options);
                    outputWidth = (int)image.Width;
                    outputHeight = (int)image.Height;

                    // Strip removes profiles and metadata such as EXIF before encoding, including
                    // any orientation tag.
                    image.Strip();
                    WriteCompressed(image, sourceExtension, compressionOutputPath, options, effectiveRate);
                }


                if (overwriteTarget)
                {
                    var tempInfo = new FileInfo(tempTargetPath);
                    // With KeepSmallerOnly, a .tmp that is not strictly smaller is discarded and
                    // the original stays untouched. For example, 500000 bytes in and 500000 bytes
                    // out counts as no gain.
                    if (options.KeepSmallerOnly && beforeSize > 0 && tempInfo.Length >= beforeSize)
                    {
                        File.Delete(tempTargetPath);
                        return new CompressionItemResult
                        {
                            SourcePath = job.SourcePath,
                            TargetPath = job.TargetPath,
                            BytesBefore = beforeSize,
                            BytesAfter = beforeSize,
                            OriginalWidth = originalWidth,
                            OriginalHeight = originalHeight,
                            OutputWidth = originalWidth,
                            OutputHeight = originalHeight,
                            Success = true,
                            KeptOriginal = true
                        };
                    }

                    // The original is replaced only after the size check has passed.
                    ReplaceFileSafely(tempTargetPath, job.TargetPath);

                    // In WebP overwrite mode the result is a new a.webp beside a.png, so the
                    // source is removed to complete the replacement. The path comparison prevents
                    // deleting the freshly written target.
                    if (options.OverwriteOriginal
                        && options.OutputFormat == OutputImageFormat.Webp
                        && !string.Equals(job.SourcePath, job.TargetPath, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(job.SourcePath))
                    {
                        File.Delete(job.SourcePath);
                    }

                    var finalInfo = new FileInfo(job.TargetPath);
                    return new CompressionItemResult
                    {
                        SourcePath = job.SourcePath,
                        TargetPath = job.TargetPath,
                        BytesBefore = beforeSize,
                        BytesAfter = finalInfo.Length,
                        OriginalWidth = originalWidth,
                        OriginalHeight = originalHeight,
                        OutputWidth = outputWidth,
                        OutputHeight = outputHeight,
                        Success = true
                    };
                }

                // In mirror mode the output was written straight to TargetPath, so a result that
                // is too large is only detected afterwards. Only KeepOriginal format is checked. A
                // WebP output is kept whatever its size, since a copy of the source at that path
                // would be PNG or JPEG data under a .webp name.
                if (options.KeepSmallerOnly && beforeSize > 0)
                {
                    var resultInfo = new FileInfo(job.TargetPath);
                    if (options.OutputFormat == OutputImageFormat.KeepOriginal && resultInfo.Length >= beforeSize)
                    {
                        resultInfo.Delete();
                        // Replaces the larger output with a byte-for-byte copy of the source, so
                        // the mirror tree still gets a file for this source.
                        File.Copy(job.SourcePath, job.TargetPath, overwrite: true);

                        return new CompressionItemResult
                        {
                            SourcePath = job.SourcePath,
                            TargetPath = job.TargetPath,
                            BytesBefore = beforeSize,
                            BytesAfter = beforeSize,
                            OriginalWidth = originalWidth,
                            OriginalHeight = originalHeight,
                            OutputWidth = originalWidth,
                            OutputHeight = originalHeight,
                            Success = true,
                            KeptOriginal = true
                        };
                    }
                }

                return new CompressionItemResult
                {
                    SourcePath = job.SourcePath,
                    TargetPath = job.TargetPath,
                    BytesBefore = beforeSize,
                    BytesAfter = new FileInfo(job.TargetPath).Length,
                    OriginalWidth = originalWidth,
                    OriginalHeight = originalHeight,
                    OutputWidth = outputWidth,
                    OutputHeight = outputHeight,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // Removes a half-written .tmp so the failed item leaves no stray temporary file.
                TryDelete(tempTargetPath);
                return new CompressionItemResult
                {
                    SourcePath = job.SourcePath,
                    TargetPath = job.TargetPath,
                    BytesBefore = beforeSize,
                    BytesAfter = beforeSize,
                    Success = false,
                    ErrorMessage = $"{job.SourcePath} => {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Shrinks the image to fit the configured limits and never enlarges it. Negative limits
        /// count as 0, which means no limit on that side.
        /// </summary>
        private static void ApplyResizeIfNeeded(MagickImage image, CompressionOptions options)
        {
            var targetWidth = Math.Max(0, options.ResizeTargetWidth);
            var targetHeight = Math.Max(0, options.ResizeTargetHeight);
            if (targetWidth <= 0 && targetHeight <= 0)
            {
                return;
            }

            if (targetWidth > 0 && targetHeight > 0)
            {
                if (image.Width > targetWidth || image.Height > targetHeight)
                {
                    // A width-by-height geometry fits the image inside the box and keeps its
                    // aspect ratio: 4000x3000 into 1920x1080 becomes 1440x1080.
                    image.Resize(new MagickGeometry((uint)targetWidth, (uint)targetHeight));
                }
                return;
            }

            if (targetWidth > 0 && image.Width > targetWidth)
            {
                // Height 0 lets Magick.NET derive the height from the aspect ratio: 4000x3000
                // resized to width 2000 gives 2000x1500.
                image.Resize((uint)targetWidth, 0);
                return;
            }

            if (targetHeight > 0 && image.Height > targetHeight)
            {
                image.Resize(0, (uint)targetHeight);
            }
        }

        /// <summary>
        /// Chooses the encoder from OutputFormat first, then from the source extension. WebP output
        /// always uses WebP, .jpg and .jpeg become JPEG, and everything else (here only .png) stays
        /// PNG. The rate maps to a quality for WebP and JPEG, and to a palette size plus a
        /// compression level for PNG.
        /// </summary>
        private static void WriteCompressed(MagickImage image, string sourceExtension, string targetPath, CompressionOptions options, int compressionRate)
        {
            if (options.OutputFormat == OutputImageFormat.Webp)
            {
                image.Format = MagickFormat.WebP;
                // The rate becomes the quality directly, clamped to 5..100.
                image.Quality = (uint)MapLossyQuality(compressionRate);
                image.Settings.SetDefine(MagickFormat.WebP, "method", "6");
                image.Write(targetPath);
                return;
            }

            if (sourceExtension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || sourceExtension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                image.Format = MagickFormat.Jpeg;
                image.Quality = (uint)MapLossyQuality(compressionRate);
                image.Write(targetPath);
                return;
            }

            image.Format = MagickFormat.Png;
            var colors = MapPngColorCount(compressionRate);
            // Quantizes only when fewer than 256 colours are wanted. At rate 100 the count is 256
            // and the image keeps its full colour data.
            if (colors < 256)
            {
                // Dithering is off, so reduced colours form flat areas rather than noise patterns.
                image.Quantize(new QuantizeSettings
                {
                    Colors = colors,
                    DitherMethod = ImageMagick.DitherMethod.No
                });
            }

            // A lower rate gives a higher compression level (see MapPngCompressionLevel).
            image.Settings.SetDefine(MagickFormat.Png, "compression-level", MapPngCompressionLevel(compressionRate).ToString());
            image.Settings.SetDefine(MagickFormat.Png, "compression-filter", "5");
            image.Settings.SetDefine(MagickFormat.Png, "compression-strategy", "2");
            image.Write(targetPath);
        }

        /// <summary>
        /// A skipped file is copied without re-encoding, so in WebP mirror mode it keeps its source
        /// file name, also when BuildJobs renamed its target to a.jpg.webp.
        /// </summary>
        private static string GetSkipTargetPath(CompressionJob job, CompressionOptions options, bool overwriteTarget)
        {
            if (overwriteTarget)
            {
                return job.SourcePath;
            }

            if (options.OutputFormat == OutputImageFormat.Webp)
            {
                // Example: target out\a.jpg.webp and source in\a.jpg give out\a.jpg.
                return Path.Combine(Path.GetDirectoryName(job.TargetPath) ?? string.Empty, Path.GetFileName(job.SourcePath));
            }

            return job.TargetPath;
        }

        /// <summary>
        /// Example: 80 stays 80, 150 becomes 100, and 3 or 0 becomes 5, so a quality below 5 is
        /// never used.
        /// </summary>
        private static int MapLossyQuality(int compressionRate)
        {
            var normalized = Math.Max(1, Math.Min(100, compressionRate));
            return Math.Max(5, normalized);
        }

        /// <summary>
        /// An inverse linear map onto 0..9. Rate 100 gives 0 and rate 1 gives 9; rate 80 gives
        /// round(20/99*9), which is round(1.82) = 2.
        /// </summary>
        private static int MapPngCompressionLevel(int compressionRate)
        {
            var normalized = Math.Max(1, Math.Min(100, compressionRate));
            return (int)Math.Round((100 - normalized) / 99d * 9d);
        }

        /// <summary>
        /// A linear map from rate 1..100 onto 32..256 colours. Rate 1 gives 32 and rate 100 gives
        /// 256; rate 80 gives 32+round(79/99*224), which is 32+179 = 211.
        /// </summary>
        private static uint MapPngColorCount(int compressionRate)
        {
            var normalized = Math.Max(1, Math.Min(100, compressionRate));
            var colors = 32 + (int)Math.Round((normalized - 1) / 99d * (256 - 32));
            // The final clamp keeps the result in 32..256, even though the normalised input
            // already does.
            return (uint)Math.Max(32, Math.Min(256, colors));
        }

        private static bool IsSupported(string path)
        {
            // A name with no extension gives an empty string, which is rejected.
            var extension = Path.GetExtension(path);
            return !string.IsNullOrWhiteSpace(extension) && SupportedExtensions.Contains(extension);
        }

        private static string BuildMirrorPath(
            string sourcePath,
            InputKind inputKind,
            string inputPath,
            string outputRoot,
            OutputImageFormat outputFormat)
        {
            var relative = GetRelativePath(sourcePath, inputKind, inputPath);
            relative = ChangeExtensionIfNeeded(relative, outputFormat);
            return Path.Combine(outputRoot, relative);
        }

        private static string BuildOverwritePath(string sourcePath, CompressionOptions options)
        {
            return ChangeExtensionIfNeeded(sourcePath, options.OutputFormat);
        }

        private static string ChangeExtensionIfNeeded(string path, OutputImageFormat? optionsFormat)
        {
            if (optionsFormat == OutputImageFormat.Webp)
            {
                return Path.ChangeExtension(path, ".webp");
            }

            return path;
        }

        private static string GetRelativePath(string sourcePath, InputKind inputKind, string inputPath)
        {
            if (inputKind == InputKind.SingleFile)
            {
                return Path.GetFileName(sourcePath);
            }

            if (string.IsNullOrWhiteSpace(inputPath))
            {
                return Path.GetFileName(sourcePath);
            }

            // Appending exactly one separator turns both C:\in and C:\in\ into C:\in\. It also
            // stops C:\input\a.png from matching the prefix C:\in.
            var normalizedInput = inputPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            // Sources outside the input folder fall back to the bare file name, so they land
            // directly under OutputRoot.
            return sourcePath.StartsWith(normalizedInput, StringComparison.OrdinalIgnoreCase)
                ? sourcePath.Substring(normalizedInput.Length)
                : Path.GetFileName(sourcePath);
        }

        /// <summary>
        /// Moves the temp file onto finalPath. File.Replace needs an existing destination, which is
        /// why there are two branches. A stale .bak is removed first, and the new backup is deleted
        /// once the swap succeeds.
        /// </summary>
        private static void ReplaceFileSafely(string tempPath, string finalPath)
        {
            var backupPath = finalPath + ".bak";
            TryDelete(backupPath);

            if (File.Exists(finalPath))
            {
                File.Replace(tempPath, finalPath, backupPath, ignoreMetadataErrors: true);
                TryDelete(backupPath);
                return;
            }

            // Reached for a new name such as a.webp in overwrite mode, where no file exists yet at
            // finalPath.
            File.Move(tempPath, finalPath);
        }

        /// <summary>
        /// A best-effort delete: any error, such as a locked file, is swallowed so that cleanup
        /// never replaces the outcome being reported.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
