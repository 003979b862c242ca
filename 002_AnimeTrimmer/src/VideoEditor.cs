/*
 * Trims a video by running a bundled ffmpeg executable twice. The first run reads the source's
 * duration from the banner ffmpeg writes to stderr. The second copies a time range into a new file
 * without re-encoding. Each "time=" stamp ffmpeg prints during the copy becomes a percentage of
 * that duration, raised through PercentageChanged, and a final 100 follows a zero exit code.
 * Defining DEBUG here keeps this file's Debug.WriteLine calls in every build configuration.
 */
#define DEBUG

namespace Anime_Trimmer
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class VideoEditor
    {
        // Private constants
        private const int SW_HIDE = 0;
        // Private fields
        private Action<int> PercentageChangedCall;
        /// <summary>
        /// When true, every line ffmpeg prints during a trim is echoed to the console.
        /// </summary>
        private bool _OutputEnabled = false;
        /// <summary>
        /// Each Trim call overwrites this; ReportTrimProgress divides by it, so it must be set
        /// before any progress line is parsed.
        /// </summary>
        private TimeSpan _TotalDuration = TimeSpan.Zero;
        // Private properties
        private bool OutputEnabled
        {
            get
            {
                return _OutputEnabled;
            }
            set
            {
                _OutputEnabled = value;
            }
        }
        private TimeSpan TotalDuration
        {
            get
            {
                return _TotalDuration;
            }
            set
            {
                _TotalDuration = value;
            }
        }
        // Private static functions
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        // Public events
        public event Action<int> PercentageChanged
        {
            // Lock-free subscribe: combine the handler with the delegate last read, then swap it
            // in only if the field still holds that delegate; if another thread changed it
            // meanwhile, retry with the newer value.
            add
            {
                Action<int> expected;
                Action<int> current = this.PercentageChangedCall;
                do
                {
                    expected = current;
                    Action<int> combined = (Action<int>)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref this.PercentageChangedCall, combined, expected);
                }
                while (current != expected);
            }
            // Same retry loop as add, using Delegate.Remove so a concurrent subscribe is not lost.
            remove
            {
                Action<int> expected;
                Action<int> current = this.PercentageChangedCall;
                do
                {
                    expected = current;
                    Action<int> remaining = (Action<int>)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref this.PercentageChangedCall, remaining, expected);
                }
                while (current != expected);
            }
        }
        // Class constructors
        public VideoEditor()
            : this(false)
        {
        }
        public VideoEditor(bool showOutput)
        {
            this.OutputEnabled = showOutput;
        }
        // Private functions
        private void ReportTrimProgress(string output)
        {
            if (output != null)
            {
                // Copied to a local so an unsubscribe between the null check and the call cannot
                // leave a null to invoke.
                Action<int> percentageChanged = this.PercentageChangedCall;
                Regex regex = new Regex(@"time=\d\d:\d\d:\d\d");
                if (regex.IsMatch(output))
                {
                    // Only whole hh:mm:ss is matched, so fractional seconds are dropped.
                    string timeOutput = regex.Match(output).Value.Replace(@"time=", "");
                    TimeSpan timePassed = TimeSpan.Parse(timeOutput);
                    // Example: total 00:20:00 is 1200 s; time=00:05:00 is 300 s; 100 * 300 / 1200
                    // = 25.
                    int timePercentage = (int)((100 * timePassed.TotalSeconds) / this.TotalDuration.TotalSeconds);
                    if (percentageChanged != null)
                        percentageChanged(timePercentage);
                }
            }
        }

        // Public functions
        public void Trim(string sourceFile, string destinationFile, TimeSpan start, TimeSpan length)
        {
            // Runs a full ffmpeg probe first so TotalDuration is ready before progress lines
            // arrive.
            this.TotalDuration = this.GetDuration(sourceFile);

            // Trim command with necessary copy for metadata and output options for statistics usage
            // -async 1 causes ffmpeg to start at 0 time
            // -vcodec copy and -acodec copy copies the streams to destination file
            const string command = "-ss {1} -t {2} -i \"{0}\" -async 1 -vcodec copy -acodec copy \"{3}\"";
            // Start and length use TimeSpan's default text, e.g. 00:01:30.
            string arg = string.Format(command, sourceFile, start, length, destinationFile);
            Debug.WriteLine(arg);
            
            //Setup the process info
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = @"bin\anime.ffmpeg.exe";
            startInfo.Arguments = arg;
            // Both streams are redirected; progress lines from either are parsed.
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            //Start the process and get the handle
            Process proc = Process.Start(startInfo);

            // Events
            proc.OutputDataReceived += (sender, args) =>
            {
                // These handlers run on thread-pool threads, so PercentageChanged listeners are
                // called off the caller's thread.
                if (OutputEnabled)
                    Console.WriteLine(args.Data);
                // At end of stream Data is null, which ReportTrimProgress ignores.
                this.ReportTrimProgress(args.Data);
            };
            proc.ErrorDataReceived += (sender, args) =>
            {
                if (OutputEnabled)
                    Console.WriteLine(args.Data);
                this.ReportTrimProgress(args.Data);
            };

            // Handlers are attached before reading starts so no early line is missed.
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
            // The parameterless wait also waits for the async readers to drain, so every progress
            // line is handled before the exit check.
            proc.WaitForExit();
            // Read before Dispose, after which the exit code is no longer available.
            int exitCode = proc.ExitCode;
            proc.Dispose();
            if (exitCode != 0)
                throw new InvalidOperationException($"The converter failed on \"{sourceFile}\" with exit code {exitCode}.");

            // Reported after a successful exit so listeners always end at 100, even when no time
            // line ever matched.
            Action<int> finished = this.PercentageChangedCall;
            if (finished != null)
                finished(100);
        }
        public TimeSpan GetDuration(string filename)
        {
            // Command found here: http://stackoverflow.com/a/3844472
            const string command = "-i \"{0}\"";
            string arg = string.Format(command, filename);

            //Setup the process info
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = @"bin\anime.ffmpeg.exe";
            startInfo.Arguments = arg;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            //Start the process and get the handle
            Process proc = Process.Start(startInfo);

            //Get the output from the process
            string output = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            proc.Dispose();
            Debug.WriteLine(output);

            //Get the duration out of the string
            string timeOutput = Regex.Match(output, @"Duration: \d\d:\d\d:\d\d").Value.Replace(@"Duration: ", "");

            //Parse the returned string to a TimeSpan object
            return TimeSpan.Parse(timeOutput);
        }
    }
}
