/*
 * Checks VideoEditor against a real 10-second video made with the ffmpeg copy Converter places in
 * bin. The tests cover reading the duration, trimming with progress events, failing on an
 * unwritable destination, and echoing converter output. They share one source file and write their
 * outputs in the working directory.
 */
namespace Anime_Trimmer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class VideoEditorTests
    {
        /// <summary>
        /// Built once, when the class is first used. With a 10-second source, each progress
        /// percentage is ten times the elapsed seconds: 4 s gives 40.
        /// </summary>
        private static readonly string Source = Converter.MakeVideo(10);

        [Fact]
        public void GetDuration_GivesTheWholeSecondsOfTheVideo()
        {
            Assert.Equal(TimeSpan.FromSeconds(10), new VideoEditor().GetDuration(Source));
        }

        [Fact]
        public void Trim_CutsTheSpanAndReportsProgressAgainstTheSourceDuration()
        {
            string destination = Path.GetFullPath("trimmed.mp4");
            File.Delete(destination);
            VideoEditor editor = new VideoEditor();
            List<int> percentages = new List<int>();
            int removedCalls = 0;
            Action<int> removed = percent => removedCalls++;
            editor.PercentageChanged += removed;
            editor.PercentageChanged += percentages.Add;
            // Adding and then removing a handler checks that removal works: removedCalls must stay
            // 0 while percentages still fills.
            editor.PercentageChanged -= removed;

            editor.Trim(Source, destination, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4));

            Assert.Equal(TimeSpan.FromSeconds(4), editor.GetDuration(destination));
            // The converter's last time= line is 00:00:04 of the 10-second source, then 100 at exit.
            Assert.Equal(new[] { 40, 100 }, percentages.Skip(percentages.Count - 2));
            Assert.Equal(0, removedCalls);
        }

        [Fact]
        public void Trim_FailsWhenTheConverterCannotWriteTheDestination()
        {
            // Nothing creates the missing directory, so the converter cannot open the output file.
            string destination = Path.GetFullPath(Path.Combine("missing", "trimmed.mp4"));
            VideoEditor editor = new VideoEditor();
            List<int> percentages = new List<int>();
            editor.PercentageChanged += percentages.Add;

            // A failed run must throw and must never report 100, the value a successful run sends
            // at exit.
            Assert.Throws<InvalidOperationException>(() => editor.Trim(Source, destination, TimeSpan.Zero, TimeSpan.FromSeconds(1)));
            Assert.DoesNotContain(100, percentages);
        }

        [Fact]
        public void ShowOutput_EchoesTheConverterLinesOnlyWhenAskedTo()
        {
            string destination = Path.GetFullPath("echoed.mp4");
            TextWriter console = Console.Out;
            StringWriter quiet = new StringWriter();
            StringWriter echoed = new StringWriter();
            try
            {
                Console.SetOut(quiet);
                File.Delete(destination);
                new VideoEditor().Trim(Source, destination, TimeSpan.Zero, TimeSpan.FromSeconds(1));
                Console.SetOut(echoed);
                File.Delete(destination);
                new VideoEditor(true).Trim(Source, destination, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            }
            finally
            {
                // Restored in finally, so a failing Trim cannot leave later tests writing into a
                // captured writer.
                Console.SetOut(console);
            }

            // The default editor writes nothing to the console, while the editor built with true
            // echoes converter lines such as their time= progress.
            Assert.Equal("", quiet.ToString());
            Assert.Contains("time=00:00:01", echoed.ToString());
        }
    }
}
