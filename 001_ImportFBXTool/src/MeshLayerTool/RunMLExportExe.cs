/*
 * Launches a named executable found beside the entry assembly, hidden and with UTF-8 redirected
 * output, and binds it to a shared Job so it dies with the job. RunExternalExe starts the process,
 * adds it to the job and starts two tasks that read standard output and standard error line by
 * line. Each raw line goes to an optional callback tagged "[Out] " or "[Msg] ". Text between
 * "$$PM__" and "__$$" markers, even across lines, is raised through OnStdOutMessage or
 * OnStdErrMessage. OnCompleted reports the exit code, or the error when Start throws. Stop kills
 * the process and restarts the job.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace MeshLayerTool
{
    internal class RunMLExportExe
    {
        /// <summary>
        /// Passed to OnCompleted; IsSuccess is true only for exit code 0, and ErrorMessage is set
        /// only when the process could not be started.
        /// </summary>
        public class RunMLExportResult
        {
            public bool IsSuccess { get; set; }
            public int ExitCode { get; set; }

            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Process from the latest run; replaced on each RunExternalExe and read by both reader
        /// tasks and the Exited handler.
        /// </summary>
        private Process process;

        Job job;

        private StringBuilder stdOut = new StringBuilder();

        /// <summary>
        /// Restarted by both reader tasks on every line read, hence the lock around it.
        /// </summary>
        private Stopwatch stopWatchTimeFromLastStdMessage = new Stopwatch();

        string _sExeName;

        private Action<string> _onLineCallback;

        public event Action<String> OnStdOutMessage;

        public event Action<String> OnStdErrMessage;

        public event Action<RunMLExportResult> OnCompleted;


        /// <summary>
        /// The executable's presence is checked at construction, so a missing file fails here
        /// rather than at the first run.
        /// </summary>
        public RunMLExportExe(Job _job ,string sExeName)
        {
            _sExeName = sExeName;
            if (!File.Exists(Path.Combine(GetMLExportExePath(), sExeName)))
                throw new Exception("Error: " + sExeName + " not found");
            job = _job;
        }

        private string GetMLExportExePath()
        {
            // Folder of the entry assembly; used both to locate the executable and as its working
            // directory.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        public bool IsRunning()
        {
            if (process == null)
                return false;
            else
                return !process.HasExited;
        }

        public void Stop()
        {
            // Kill ends only the launched process; the job restart then terminates anything else
            // still in the job with code 999 and prepares a new job for the next run.
            if (IsRunning())
                process.Kill();
            job.Restart(999);
        }


        public bool RunExternalExe(string arguments, Action<string>  onLineCallback = null)
        {
            // Only one run at a time; a second call while the process is alive starts nothing and
            // returns false.
            if(IsRunning())
                return false;

            _onLineCallback = onLineCallback;

            process = new Process();
            process.StartInfo.WorkingDirectory = GetMLExportExePath();
            process.StartInfo.FileName = Path.Combine(GetMLExportExePath(), _sExeName);
            process.StartInfo.Arguments = arguments;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            // Shell execution must be off for the standard streams to be redirected.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
            bool bProcessStarted = false;
            try
            {
                // Exited is raised only when EnableRaisingEvents is true.
                process.EnableRaisingEvents = true;
                // Builds the result from the exit code, e.g. exit 0 gives IsSuccess true and exit
                // 2 gives false.
                process.Exited += (sender, e) =>
                {
                    if (OnCompleted != null)
                        OnCompleted(new RunMLExportResult()
                        {
                            ExitCode = process.ExitCode,
                            IsSuccess = process.ExitCode == 0,
                        });
                };

                try
                {
                    bProcessStarted = process.Start();
                }
                catch (Exception ex)
                {
                    // A failed Start is reported through OnCompleted instead of thrown;
                    // bProcessStarted stays false, so no readers start and the method returns
                    // false.
                    if (OnCompleted != null)
                        OnCompleted(new RunMLExportResult()
                        {
                            IsSuccess = false,
                            ErrorMessage = "cannot run process " + process.StartInfo.FileName + ". ErrorMessage :" + ex.Message,
                        });
                }

                if (bProcessStarted)
                {

                    // Without a job, or when assignment fails, the process is killed and an
                    // exception thrown, so the executable never keeps running outside the job.
                    if (job == null || !job.AddProcess(process.Handle))
                    {
                        process.Kill();
                        throw new Exception("Error: Unable to add process to job");
                    }

                    // Wraps the caller's callback so each line is tagged with its stream; null
                    // when no callback was given, so the reader skips that step.
                    Action<string> stdOutLineCallback = (_onLineCallback == null ? null :
                                                         new Action<string>((line) => { _onLineCallback("[Out] " + line); }));
                    Action<string> stdErrLineCallback = (_onLineCallback == null ? null :
                                                        new Action<string>((line) => { _onLineCallback("[Msg] " + line); }));

                    // Readers start only after the process is in the job; each drains one
                    // redirected stream until the process has exited and the stream is empty.
                    new Task(() => GetMessageFromStream(process.StandardOutput,
                                        OnStdOutMessage, stdOutLineCallback, null, "[Out] ")).Start();

                    new Task(() => GetMessageFromStream(process.StandardError,
                                        OnStdErrMessage, stdErrLineCallback,null, "[Msg] ")).Start();
                }
                    
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return bProcessStarted;
        }

        private void GetMessageFromStream(StreamReader stream, Action<string> OnMessageEvent,
                                          Action<string> OnReadLineEvent = null, StreamWriter streamLog =null ,
                                          string LinePrefix = "",
                                          string startFlag = @"\$\$PM__", string endFlag = @"__\$\$")
        {
            bool inEvent = false;
            StringBuilder sbMessage = new StringBuilder();

            try
            {

                // The outer loop ends only once the process has exited and the stream is
                // exhausted; between passes WaitForExit(300) waits up to 300 ms.
                while (!process.HasExited || !stream.EndOfStream)
                {
                    while (!stream.EndOfStream)
                    {
                        string line = string.Empty;
                        // A read failure is swallowed and leaves line empty, and the empty line
                        // still goes to the callbacks and the marker parsing.
                        try
                        {
                            line = stream.ReadLine();
                            lock (stopWatchTimeFromLastStdMessage)
                            {
                                stopWatchTimeFromLastStdMessage.Restart();
                            }
                        }
                        catch (Exception)
                        {
                        }

                        if (OnReadLineEvent != null)
                            OnReadLineEvent(line);

                        if (streamLog != null) 
                        {
                            streamLog.WriteLine(line);
                            streamLog.Flush();
                        }

                        // Inside a message with no end marker on this line, the whole line is
                        // appended without a separator, so "$$PM__ab" then "cd__$$" yields "abcd".
                        if (inEvent && line.IndexOf("__$$") == -1)
                        {
                            sbMessage.Append(line);
                            continue;
                        }

                        int n;
                        if (inEvent)
                        {
                            // The text before the end marker completes the message; the rest after
                            // the four-character marker is still scanned for new start markers.
                            n = line.IndexOf("__$$");
                            if (n >= 0)
                            {
                                sbMessage.Append(line.Substring(0, n));
                                line = line.Substring(n + 4);
                                inEvent = false;
                                if (OnMessageEvent != null)
                                {
                                    OnMessageEvent(sbMessage.ToString());
                                    sbMessage.Clear();
                                }
                            }
                        }
                        // Handles several messages on one line: "x$$PM__a__$$y$$PM__b__$$" raises
                        // "a", then "b", and leaves the line empty.
                        while ((!inEvent) && (n = line.IndexOf("$$PM__")) >= 0)
                        {
                            // Skips the six-character start marker; text before it is not part of
                            // any message.
                            line = line.Substring(n + 6);
                            inEvent = true;
                            n = line.IndexOf("__$$");
                            // No end marker: the rest of the line opens a message that continues
                            // on following lines.
                            if (n == -1)
                            {
                                sbMessage.Append(line);
                                line = string.Empty;
                            }
                            else
                            {
                                sbMessage.Append(line.Substring(0, n));
                                line = line.Substring(n + 4);
                                inEvent = false;
                                if (OnMessageEvent != null)
                                {
                                    OnMessageEvent(sbMessage.ToString());
                                    sbMessage.Clear();
                                }
                            }
                        }
                    }
                    process.WaitForExit(300);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
