using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using WindowsFormsApp1;
using Xunit;

namespace ImgForgeApp.Tests
{
    public class ImageCompressionServiceTests
    {
        private readonly ImageCompressionService _service = new ImageCompressionService();

        [Fact]
        public async Task FolderIsCompressedIntoMirrorTreeKeepingFormat()
        {
            var input = TestImages.NewFolder();
            var png = TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            var jpg = TestImages.Write(Path.Combine(input, "sub", "b.jpg"), 600, 400);
            var small = TestImages.Write(Path.Combine(input, "small.png"), 40, 30);
            var output = input + "_new";

            var (summary, results) = await CompressAsync(input, InputKind.Folder, new CompressionOptions { OutputRoot = output });

            Assert.Equal(3, summary.SuccessCount);
            // Both sizes are over 100 KB, so each copy must be smaller than its source.
            Assert.True(new FileInfo(Path.Combine(output, "a.png")).Length < new FileInfo(png).Length);
            Assert.True(new FileInfo(Path.Combine(output, "sub", "b.jpg")).Length < new FileInfo(jpg).Length);
            // The 40x30 image comes out byte for byte identical and is flagged as kept.
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(output, "small.png")));
            Assert.True(results.Single(r => r.SourcePath == small).KeptOriginal);
        }

        [Fact]
        public async Task WebpOutputIsWrittenAtMirroredPathAndSmallFilesKeepTheirExtension()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            TestImages.Write(Path.Combine(input, "sub", "b.jpg"), 600, 400);
            TestImages.Write(Path.Combine(input, "small.png"), 40, 30);
            var output = input + "_new";

            await CompressAsync(input, InputKind.Folder, new CompressionOptions { OutputRoot = output, OutputFormat = OutputImageFormat.Webp });

            // The format is read from the content, not the extension.
            Assert.Equal(MagickFormat.WebP, new MagickImageInfo(Path.Combine(output, "a.webp")).Format);
            Assert.Equal(MagickFormat.WebP, new MagickImageInfo(Path.Combine(output, "sub", "b.webp")).Format);
            // A kept small file is copied with its own extension; no .webp is written for it.
            Assert.Equal(MagickFormat.Png, new MagickImageInfo(Path.Combine(output, "small.png")).Format);
            Assert.False(File.Exists(Path.Combine(output, "small.webp")));
        }

        [Fact]
        public async Task ResizeShrinksOnlyLargerImagesAndKeepsAspectRatio()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "wide.png"), 1000, 500);
            TestImages.Write(Path.Combine(input, "narrow.png"), 600, 300);

            await CompressAsync(input, InputKind.Folder, new CompressionOptions { OutputRoot = input + "_w", ResizeTargetWidth = 768 });
            await CompressAsync(input, InputKind.Folder, new CompressionOptions { OutputRoot = input + "_box", ResizeTargetWidth = 700, ResizeTargetHeight = 700 });

            // 1000x500 scaled to width 768 gives 768x384; 600 is already narrower, so narrow.png
            // stays 600x300.
            AssertSize(768, 384, Path.Combine(input + "_w", "wide.png"));
            AssertSize(600, 300, Path.Combine(input + "_w", "narrow.png"));
            // In a 700x700 box the width limits: 1000x500 times 0.7 gives 700x350; 600x300 already
            // fits.
            AssertSize(700, 350, Path.Combine(input + "_box", "wide.png"));
            AssertSize(600, 300, Path.Combine(input + "_box", "narrow.png"));
        }

        [Fact]
        public async Task OverwriteReplacesOriginalOnlyWhenSmaller()
        {
            var input = TestImages.NewFolder();
            var png = TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            var pngBefore = new FileInfo(png).Length;

            // Overwrite uses the input folder as the output root.
            await CompressAsync(input, InputKind.Folder, new CompressionOptions { OverwriteOriginal = true, OutputRoot = input });

            Assert.True(new FileInfo(png).Length < pngBefore);
            // No temporary or extra file is left beside the replaced original.
            Assert.Equal(new[] { png }, Directory.GetFiles(input));

            // Re-encoding a low-quality JPEG at quality 100 only makes it larger.
            var folder = TestImages.NewFolder();
            // Written at quality 50, so re-encoding at 100 cannot shrink it.
            var jpg = TestImages.Write(Path.Combine(folder, "b.jpg"), 2400, 1800, quality: 50);
            var jpgBytes = File.ReadAllBytes(jpg);
            // Guards that the source is over 100 KB, like the other large test images.
            Assert.True(jpgBytes.Length > 100 * 1024);

            // CompressionRate 100 re-encodes at quality 100; the larger result is dropped and the
            // original kept.
            var (_, results) = await CompressAsync(jpg, InputKind.SingleFile, new CompressionOptions { OverwriteOriginal = true, CompressionRate = 100, OutputRoot = folder });

            Assert.True(results.Single().KeptOriginal);
            // The source bytes are untouched and no other file appears.
            Assert.Equal(jpgBytes, File.ReadAllBytes(jpg));
            Assert.Equal(new[] { jpg }, Directory.GetFiles(folder));
        }

        [Fact]
        public async Task OverwriteWithWebpWritesBesideAndDeletesSourceKeepingSameNamedImagesApart()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            TestImages.Write(Path.Combine(input, "a.jpg"), 600, 400);

            // a.png and a.jpg would both map to a.webp; only one gets that name.
            await CompressAsync(input, InputKind.Folder, new CompressionOptions { OverwriteOriginal = true, OutputFormat = OutputImageFormat.Webp, OutputRoot = input });

            var outputs = Directory.GetFiles(input);
            // Two WebP files and no source remain, so neither output overwrote the other.
            Assert.Equal(2, outputs.Length);
            Assert.Contains(Path.Combine(input, "a.webp"), outputs);
            Assert.All(outputs, path => Assert.Equal(MagickFormat.WebP, new MagickImageInfo(path).Format));
        }

        [Fact]
        public async Task FileThatIsNotAnImageFailsWhileOthersSucceed()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            var broken = Path.Combine(input, "broken.png");
            // Named .png so it is collected, but its 150 KB of bytes are not an image.
            File.WriteAllBytes(broken, Enumerable.Repeat((byte)'x', 150 * 1024).ToArray());
            var output = input + "_new";

            var (summary, _) = await CompressAsync(input, InputKind.Folder, new CompressionOptions { OutputRoot = output });

            Assert.Equal(1, summary.SuccessCount);
            Assert.Equal(1, summary.FailureCount);
            // ErrorDetails starts with the failing source path followed by " => ".
            Assert.StartsWith(broken + " => ", summary.ErrorDetails);
            Assert.True(File.Exists(Path.Combine(output, "a.png")));
        }

        [Fact]
        public async Task CancelledTokenStopsBeforeTheNextFile()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            var output = input + "_new";
            using var cancellation = new CancellationTokenSource();
            // Cancelled before the call, so no file is processed.
            cancellation.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => CompressAsync(input, InputKind.Folder, new CompressionOptions { OutputRoot = output }, cancellation.Token));
            // The output folder is not created when nothing runs.
            Assert.False(Directory.Exists(output));
        }

        [Fact]
        public void CollectImageFilesSearchesRecursivelyForSupportedExtensions()
        {
            var input = TestImages.NewFolder();
            Directory.CreateDirectory(Path.Combine(input, "sub", "deeper"));
            // Extensions match regardless of case; .gif and .txt are not collected.
            var expected = new[] { "a.PNG", Path.Combine("sub", "b.Jpeg"), Path.Combine("sub", "deeper", "c.jpg") }
                .Select(name => Path.Combine(input, name))
                .ToList();
            foreach (var path in expected.Concat(new[] { Path.Combine(input, "notes.txt"), Path.Combine(input, "sub", "d.gif") }))
            {
                File.WriteAllText(path, string.Empty);
            }

            Assert.Equal(expected.OrderBy(p => p), _service.CollectImageFiles(input, InputKind.Folder).OrderBy(p => p));
            // A single file with an unsupported extension yields no files.
            Assert.Empty(_service.CollectImageFiles(Path.Combine(input, "notes.txt"), InputKind.SingleFile));
            // A missing folder yields an empty list rather than an exception.
            Assert.Empty(_service.CollectImageFiles(Path.Combine(input, "missing"), InputKind.Folder));
        }

        private static void AssertSize(int width, int height, string path)
        {
            var info = new MagickImageInfo(path);
            Assert.Equal((uint)width, info.Width);
            Assert.Equal((uint)height, info.Height);
        }

        private async Task<(CompressionSummary Summary, List<CompressionItemResult> Results)> CompressAsync(
            string inputPath,
            InputKind inputKind,
            CompressionOptions options,
            CancellationToken cancellationToken = default)
        {
            var files = _service.CollectImageFiles(inputPath, inputKind);
            var jobs = _service.BuildJobs(files, inputKind, inputPath, options);
            var recorder = new ResultRecorder();
            // Collect, build jobs, compress: the same three steps the form runs.
            var summary = await _service.CompressAsync(jobs, options, recorder, cancellationToken);
            return (summary, recorder.Results);
        }

        /// <summary>
        /// Records each item as it is reported; Progress&lt;T&gt; would post it later.
        /// </summary>
        private sealed class ResultRecorder : IProgress<CompressionProgress>
        {
            public List<CompressionItemResult> Results { get; } = new List<CompressionItemResult>();

            /// <summary>
            /// Stores each result at once, so Results is complete when CompressAsync returns.
            /// </summary>
            public void Report(CompressionProgress value)
            {
                Results.Add(value.LastItemResult);
            }
        }
    }
}
