/*
 * xUnit checks that DisplayOptions merges into an existing ini file and refuses out-of-range
 * values. Each test class instance works in its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using ArchlordLauncher;
using Xunit;

namespace Launcher.Tests
{
    public class DisplayTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "launcher-display-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void WriteKeepsOtherLinesAndLeavesKeptTexturesAlone()
        {
            Directory.CreateDirectory(Path.Combine(root, "ini"));
            string ini = Path.Combine(root, "ini", "COption.ini");
            File.WriteAllLines(ini, new[] { "[Option]", "Sound=1", "Width=800", "TexWorld=2", "TexEffect=0" });

            // TexWorld -1 keeps "TexWorld=2", TexEffect 2 replaces 0, and the four unmatched keys
            // are appended after the fifth line, which is why only the first five lines are
            // compared.
            new DisplayOptions { Width = 1920, Height = 1080, Windowed = false, TexWorld = -1, TexObject = 1, TexCharacter = 0, TexEffect = 2 }.Write(root);

            string[] lines = File.ReadAllLines(ini);
            Assert.Equal(new[] { "[Option]", "Sound=1", "Width=1920", "TexWorld=2", "TexEffect=2" }, new[] { lines[0], lines[1], lines[2], lines[3], lines[4] });
            DisplayOptions read = DisplayOptions.Read(root);
            // TexWorld reads back 2 from the untouched line, and the appended "Windowed=0" reads
            // as false.
            Assert.Equal(new[] { 1920, 1080, 2, 1, 0, 2 }, new[] { read.Width, read.Height, read.TexWorld, read.TexObject, read.TexCharacter, read.TexEffect });
            Assert.False(read.Windowed);
        }

        [Fact]
        public void ValidateRefusesValuesOutOfRange()
        {
            // The defaults, including the -1 textures, must pass.
            new DisplayOptions().Validate();
            Assert.Throws<Exception>(() => new DisplayOptions { TexCharacter = 3 }.Validate());
            Assert.Throws<Exception>(() => new DisplayOptions { TexWorld = -2 }.Validate());
            Assert.Throws<Exception>(() => new DisplayOptions { Width = 0 }.Validate());
        }

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
