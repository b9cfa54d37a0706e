using System;
using System.Drawing;
using System.IO;
using ImageMagick;

namespace ImgForgeApp.Tests
{
    internal static class TestImages
    {
        static TestImages()
        {
            // libgdiplus must be loaded before Magick.Native in this process: loaded after it, it
            // binds to the cairo and fontconfig copies that Magick.Native exports, and fails.
            using (new Bitmap(1, 1))
            {
            }
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "imgforge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Plasma compresses poorly, so a few hundred pixels a side already make a file over
        /// 100 KB. The format follows the extension.
        /// </summary>
        public static string Write(string path, int width, int height, uint quality = 100)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var image = new MagickImage("plasma:", (uint)width, (uint)height);
            image.Quality = quality;
            image.Write(path);
            return path;
        }
    }
}
