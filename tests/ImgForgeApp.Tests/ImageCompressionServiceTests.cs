using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
            Assert.True(new FileInfo(Path.Combine(output, "a.png")).Length < new FileInfo(png).Length);
            Assert.True(new FileInfo(Path.Combine(output, "sub", "b.jpg")).Length < new FileInfo(jpg).Length);
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(output, "small.png")));
            Assert.True(results.Single(r => r.SourcePath == small).KeptOriginal);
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
            var summary = await _service.CompressAsync(jobs, options, recorder, cancellationToken);
            return (summary, recorder.Results);
        }

        /// <summary>
        /// Records each item as it is reported; Progress&lt;T&gt; would post it later.
        /// </summary>
        private sealed class ResultRecorder : IProgress<CompressionProgress>
        {
            public List<CompressionItemResult> Results { get; } = new List<CompressionItemResult>();

            public void Report(CompressionProgress value)
            {
                Results.Add(value.LastItemResult);
            }
        }
    }
}
