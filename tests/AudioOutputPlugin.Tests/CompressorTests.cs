/*
 * Checks that Compressor runs ffmpeg on an audio file, stores the result in the CompressedFiles
 * cache under the input's MD5, reuses that copy on the next call, and returns the input path when
 * ffmpeg cannot decode it. The test first prepares everything the compressor needs: settings with
 * compression on, an ffmpeg link where the plug-in looks for it, an empty cache, and a one-second
 * sine MP3 made by the system ffmpeg.
 */
using AudioOutputPlugin.Services.Compressor;
using AudioOutputPlugin.Types;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace AudioOutputPlugin.Tests
{
    public class CompressorTests
    {
        private static void Run(string file, string arguments)
        {
            // Waiting for exit makes each setup step finish before the next one, so the link and
            // the input file exist before the compressor runs.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        [Fact]
        public async Task CompressesWithFfmpegOnceAndReusesTheCopy()
        {
            var settings = TestEnvironment.UseSettings();
            settings.CompressorEnabled = true;
            settings.CompressorThreshold = 0.125;
            settings.CompressorRatio = 4;

            // The compressor runs Binary\ffmpeg.exe beside the plug-in; MONO_IOMAP=all resolves
            // the backslash, and this machine's ffmpeg stands there.
            var root = Utilities.I.RootDir();
            Directory.CreateDirectory(Path.Combine(root, "Binary"));
            // The -f flag replaces a link left by an earlier run.
            Run("ln", $"-sf /usr/bin/ffmpeg \"{Path.Combine(root, "Binary", "ffmpeg.exe")}\"");
            var cache = Path.Combine(root, "CompressedFiles");
            // The cache is wiped so the first Compress has to run ffmpeg rather than find an
            // earlier copy.
            if (Directory.Exists(cache)) Directory.Delete(cache, true);

            var input = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3");
            Run("ffmpeg", $"-loglevel error -f lavfi -i sine=frequency=440:duration=1 \"{input}\"");

            var compressor = new Compressor();
            // Compress is called only after the compressor reports Initialized.
            TestEnvironment.WaitFor(() => compressor.Initialized);
            var output = await compressor.Compress(input);

            // The cached copy is named by the MD5 of the input's content plus .mp3.
            Assert.Equal(Path.Combine(cache, await Utilities.I.Md5File(input) + ".mp3"), output);
            Assert.True(new FileInfo(output).Length > 0);

            var written = File.GetLastWriteTimeUtc(output);
            Assert.Equal(output, await compressor.Compress(input));
            // An unchanged write time shows the second call reused the cached file and did not run
            // ffmpeg again.
            Assert.Equal(written, File.GetLastWriteTimeUtc(output));

            // A file that ffmpeg cannot decode is played as it is, and nothing is cached for it.
            var broken = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3");
            File.WriteAllText(broken, "not audio");
            Assert.Equal(broken, await compressor.Compress(broken));
            // The check uses the broken file's own MD5 name, so a copy left by ffmpeg's failed run
            // would show up here.
            Assert.False(File.Exists(Path.Combine(cache, await Utilities.I.Md5File(broken) + ".mp3")));
        }
    }
}
