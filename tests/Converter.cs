namespace Anime_Trimmer.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Puts the ffmpeg found on PATH where VideoEditor starts it, relative to the working directory,
    /// and makes the test video with it.
    /// </summary>
    internal static class Converter
    {
        public static string MakeVideo(int seconds)
        {
            string ffmpeg = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .SelectMany(dir => new[] { Path.Combine(dir, "ffmpeg"), Path.Combine(dir, "ffmpeg.exe") })
                .First(File.Exists);
            // On Windows this is bin\anime.ffmpeg.exe; elsewhere the backslash is part of the file name.
            Directory.CreateDirectory("bin");
            File.Copy(ffmpeg, @"bin\anime.ffmpeg.exe", true);

            // A key frame on every frame (-g 1), so that a stream-copy cut is exact.
            string arguments = $"-loglevel error -y -f lavfi -i testsrc=duration={seconds}:size=160x120:rate=25 "
                + $"-f lavfi -i sine=duration={seconds} -g 1 -shortest source.mp4";
            Process.Start(@"bin\anime.ffmpeg.exe", arguments).WaitForExit();
            return Path.GetFullPath("source.mp4");
        }
    }
}
