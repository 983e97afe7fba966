/*
 * Turns a list of FBX models into 3DML files, and, when a registry flag is set, runs each result
 * through an external converter to produce an .o3dml. The dialog path is event driven: Convert
 * shows the form modally, OnShown starts the first model, and each creator or converter completion
 * calls ConvertNextModel again, with the shared fields tracking the current model, its error count
 * and any local temp file. ConvertNoUI does the same steps synchronously, polling flags set by
 * event handlers and writing JSON status lines to standard error. The same form class doubles as a
 * marquee splash shown on its own thread by ShowParsingBIM and closed by HideParsingBIM.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using _3DML.Api;
using DevComponents.DotNetBar;
using ImportFBXTool.Properties;
using _3DML.UI.Base;
using _3DML.UI.Base.Controller;

namespace ImportFBXTool
{
    public partial class ProcessingForm : Form
    {
        /// <summary>
        /// Models being converted; each one's OutputPath and ConversionSucceded are rewritten as
        /// conversion proceeds.
        /// </summary>
        private List<FBXModel> _models = null;
        /// <summary>
        /// Index of the model currently in progress; -1 before the first one so that
        /// ConvertNextModel records no result for a model that does not exist.
        /// </summary>
        private int nextModelIndex = 0;
        /// <summary>
        /// Designer text of the progress label, kept so it can be reused as a format string taking
        /// the 1-based model number and the model count.
        /// </summary>
        private string labelFormat;
        private _3DMLCreator currentCreator = null;
        private bool abortRequested = false;
        /// <summary>
        /// Errors reported for the current model only; reset for each model and read when the next
        /// one starts to set ConversionSucceded.
        /// </summary>
        private int errorCount = 0;
        /// <summary>
        /// Path the creator is writing to; differs from the model's OutputPath only when output is
        /// staged in a local temp file.
        /// </summary>
        private string tempLocalFile = "";
        /// <summary>
        /// Only created in splash mode, to poll for the end of parsing.
        /// </summary>
        private System.Windows.Forms.Timer timer;
        private log4net.ILog logger = _3DML.UI.Base.Logger.CreateLoggerForCurrentClass();
        /// <summary>
        /// May be null when the form is created as a splash, so all logging goes through Log.
        /// </summary>
        private SLPipeLoggerWrapper _log = null;
        /// <summary>
        /// Enables the second, .o3dml stage, which also changes the progress scale from 0–100 to
        /// 0–80 for the first stage.
        /// </summary>
        private bool bCanConvertToO3DML = false;
        /// <summary>
        /// Converter process for the current model; btnCancel_Click checks it to stop a running
        /// second stage.
        /// </summary>
        private MeshLayerTool.RunMLExportExe runMLExportExe = null;

        public ProcessingForm(SLPipeLoggerWrapper log)
        {
            InitializeComponent();
            _log = log;
            try
            {
                // The flag is on only when the value's first byte is 1. A missing key (null), a
                // missing value (the int default 0, which fails the byte[] cast) or an empty array
                // all throw and leave the flag false.
                bCanConvertToO3DML = ((byte[])Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Skyline\\TerraExplorer Globals", "EnableConvertToO3dml", 0))[0] == 1;
            }
            catch (Exception) { }
            // Must run after InitializeComponent, since the label text comes from resources
            // applied there.
            labelFormat = lblProgress.Text;
        }

        /// <summary>
        /// Forwards to the pipeline logger when one was supplied; with none, messages are dropped.
        /// </summary>
        private void Log(SLPipeLoggerWrapper.Severity severity, string message)
        {
            if (_log != null)
            {
                _log.Log(severity, message);
            }
        }

        /// <summary>
        /// Single splash instance shared by ShowParsingBIM and HideParsingBIM; cleared on hide so
        /// the next show builds a fresh form.
        /// </summary>
        private static ProcessingForm pf = null;
        private bool showParsingBIM = false;

        /// <summary>
        /// Disables the first open form and shows the splash centred over it. For a window at X=100
        /// with width 800 and a splash of width 400, the splash X is 100 + 400 - 200 = 300.
        /// </summary>
        internal static void ShowParsingBIM()
        {
            // Disabled here, on the caller's thread, and re-enabled by HideParsingBIM.
            Application.OpenForms[0].Enabled = false;

            var t = new Thread(() =>
            {
                if (pf == null)
                {
                    pf = new ProcessingForm(null);
                }

                pf.showParsingBIM = true;
                var wnd = Application.OpenForms[0];
                pf.StartPosition = FormStartPosition.Manual;
                pf.Location = new Point(wnd.Location.X + wnd.Width / 2 - pf.Width / 2, wnd.Location.Y + wnd.Height / 2 - pf.Height / 2);
                // Mono's ShowDialog disables the forms of every thread, the window's too: run the
                // splash in this thread's own message loop instead.
                Application.Run(pf);
            });
            t.Start();
        }

        /// <summary>
        /// Re-enables the main window and closes the splash from its own thread, blocking the
        /// caller until the splash window exists.
        /// </summary>
        internal static void HideParsingBIM()
        {
            Application.OpenForms[0].Enabled = true;

            // the splash thread may not have made its window yet: wait for it, then close it
            while (pf == null || !pf.IsHandleCreated) Thread.Sleep(10);

            // The instance is taken and the static cleared before the close runs, so a
            // ShowParsingBIM that follows cannot reuse a form that is being disposed.
            var splash = pf;
            pf = null;
            if (splash != null)
                splash.BeginInvoke(new Action(() =>
                {
                    splash.showParsingBIM = false;
                    splash.timer?.Dispose();
                    splash.Dispose();
                }));
        }


        /// <summary>
        /// Blocks in ShowDialog until ConvertNextModel closes the form after the last model or
        /// after a cancel; returns false only when the user cancelled.
        /// </summary>
        internal bool Convert(List<FBXModel> models)
        {
            abortRequested = false;
            _models = models;
            // Starts at -1; the first ConvertNextModel call moves to 0.
            nextModelIndex = -1;
            this.ShowDialog();
            return !abortRequested;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Set before base.OnLoad as well as in OnShown so the splash has a fixed border from
            // the start.
            if (showParsingBIM) FormBorderStyle = FormBorderStyle.FixedSingle;

            base.OnLoad(e);
        }

        /// <summary>
        /// Picks the mode: splash mode shows a marquee with no way to close it and polls every 500
        /// ms; conversion mode shows a normal progress bar and starts the first model.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            if (showParsingBIM) FormBorderStyle = FormBorderStyle.FixedSingle;

            base.OnShown(e);

            if (showParsingBIM)
            {
                lblProgress.Text = Resources.ScanningFBX;
                progressBarX.ProgressType = eProgressItemType.Marquee;
                this.btnCancel.Visible = false;
                ControlBox = false;

                timer = new System.Windows.Forms.Timer();
                timer.Interval = 500;
                timer.Tick += CheckParseBIMFinished;
                timer.Start();
            }
            else
            {
                progressBarX.ProgressType = eProgressItemType.Standard;
                // Starts the chain of model conversions; later steps run from completion events.
                ConvertNextModel();
                this.btnCancel.Visible = true;
                ControlBox = true;
            }
        }

        /// <summary>
        /// Timer tick in splash mode: once the flag is cleared while the form is still visible,
        /// closes it with an OK result.
        /// </summary>
        private void CheckParseBIMFinished(object sender, EventArgs e)
        {
            if (!showParsingBIM && Visible)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Handles one JSON line from the external converter. Progress maps a 0–100 value into the
        /// 80–100 band: 50 gives 80 + 50/5 = 90. Values whose integer part is 0 are skipped. Any
        /// parse or field error is swallowed, so a malformed line changes nothing.
        /// </summary>
        private void OnMLExportExeMessage(string msg)
        {
            try
            {
                var parsedMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg);
                try
                {
                    var progress = (double)parsedMessage.Progress;
                    if ((int)progress > 0)
                    {
                        // Invoke runs the update on the form's thread, as the handler may be
                        // called from elsewhere.
                        this.Invoke((MethodInvoker)(() => { progressBarX.Value = (int)(80 + (progress / 5)); }));
                    }
                }
                catch { }

                try
                {
                    var type = (int)parsedMessage.Type;
                    // Only types 3 and above are logged: 4 or more as errors, 3 as warnings.
                    if (type >= 3)
                    {
                        var message = (string)parsedMessage.Message;
                        var msgWithParams = message;
                        try
                        {
                            var param = (string[])parsedMessage.Params.ToObject<string[]>();
                            // The message is treated as a composite format filled from Params; if
                            // Params is missing or the format fails, the raw message is logged.
                            msgWithParams = string.Format(message, param);
                        }
                        catch (Exception) { }

                        Log(type >= 4 ? SLPipeLoggerWrapper.Severity.Error : SLPipeLoggerWrapper.Severity.Warning, msgWithParams);
                    }
                }
                catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Completion of the .o3dml stage. Success is judged by whether the .o3dml file exists: if
        /// so, the intermediate .3dml is deleted and the model now points at the .o3dml; otherwise
        /// it keeps the .3dml.
        /// </summary>
        private void OnMLExportExeFinished(MeshLayerTool.RunMLExportExe.RunMLExportResult res)
        {
            if (File.Exists(Path.ChangeExtension(_models[nextModelIndex].OutputPath, ".o3dml")))
            {
                try
                {
                    File.Delete(_models[nextModelIndex].OutputPath);
                }
                catch (Exception) { }
                _models[nextModelIndex].OutputPath = Path.ChangeExtension(_models[nextModelIndex].OutputPath, ".o3dml");
            }

            // The chain always moves on to the next model, on the form's thread.
            this.Invoke((MethodInvoker)ConvertNextModel);
        }

        /// <summary>
        /// Advances the chain. It first handles a pending cancel, then records the previous model's
        /// result, then either closes after the last model or starts the creator for the next one;
        /// the creator's OnFinished leads back here.
        /// </summary>
        private void ConvertNextModel()
        {
            tempLocalFile = "";

            if (abortRequested)
            {
                try
                {
                    // On cancel the current model's possibly partial output is deleted before the
                    // form closes.
                    if (File.Exists(_models[nextModelIndex].OutputPath)) File.Delete(_models[nextModelIndex].OutputPath);
                }
                catch (Exception) { }
                Close();
                return;
            }

            // Must run before errorCount is reset below, because it is the only place a
            // dialog-mode model gets its result.
            if (nextModelIndex > -1) _models[nextModelIndex].ConversionSucceded = errorCount == 0;

            nextModelIndex++;
            // Reaching the end closes the form, which returns ShowDialog in Convert.
            if (nextModelIndex >= _models.Count)
            {
                Close();
                return;
            }

            errorCount = 0;
            // For the third of five models the label is formatted with 3 and 5.
            lblProgress.Text = String.Format(CultureInfo.CurrentCulture, labelFormat, nextModelIndex + 1, _models.Count);

            var model = _models[nextModelIndex]; 
            currentCreator = new _3DMLCreator();

            currentCreator.OnError += creator_OnError;
            currentCreator.OnProgress += creator_OnProgress;
            currentCreator.OnWarning += creator_OnWarning;
            currentCreator.OnFinished += creator_OnFinished;

            string wkt = model.Projection == null ? null : model.Projection.WKT;

            currentCreator.AddBIMDataSource(model.Title, model.InputPath, wkt, model.X.GetValueOrDefault(),
                model.Y.GetValueOrDefault(), model.Altitude, model.Scale, null,
                                            (model.AltitudeUnits == AltitudeUnits.Meter
                                                 ? AltitudeUnitTypeCode.Meter
                                                 : AltitudeUnitTypeCode.Foot), model.PalettePath);

            currentCreator.ProjectionWKT = wkt;

            // The creator always writes a .3dml; a requested .o3dml name is switched to .3dml here
            // and restored by the second stage if that succeeds.
            if (string.Equals(Path.GetExtension(model.OutputPath), ".o3dml", StringComparison.CurrentCultureIgnoreCase))
                model.OutputPath = Path.ChangeExtension(model.OutputPath, ".3dml");

            if (File.Exists(model.OutputPath))
                try
                {
                    File.Delete(model.OutputPath);
                }
                catch (Exception ex)
                {
                    // A delete failure counts as an error, so the recursive call records this
                    // model as failed (errorCount is 1) and moves on without starting a creator.
                    creator_OnError(ex.Message);
                    ConvertNextModel();
                    return;
                }


            var destFile = model.OutputPath;
            try
            {
                // When the target is on a network drive, output is written to a local temp file if
                // that drive has at least four times the input size free, e.g. 800 MB for a 200 MB
                // input; otherwise, or if any check throws, the creator writes straight to the
                // target.
                DriveInfo df = new DriveInfo(Path.GetPathRoot(model.OutputPath));
                if (df.DriveType == DriveType.Network)
                {
                    var inputSize = new FileInfo(model.InputPath).Length;
                    var localTempName = Path.GetTempFileName();

                    df = new DriveInfo(Path.GetPathRoot(localTempName));
                    if (df.AvailableFreeSpace >= inputSize * 4) destFile = localTempName;
                    else destFile = model.OutputPath; // not enough space for local temp file
                }
            }
            catch
            {
                destFile = model.OutputPath;
            }

            // Remembered so creator_OnFinished knows whether a copy to the real target is needed.
            tempLocalFile = destFile;
            currentCreator.BeginCreation(destFile);
        }

        /// <summary>
        /// After the creator finishes, copies any local temp file to the target and deletes it; a
        /// copy failure counts against the model. Then it either starts the .o3dml converter, whose
        /// completion continues the chain, or goes straight to the next model.
        /// </summary>
        private void creator_OnFinished()
        {
            try
            {
                if (!string.IsNullOrEmpty(tempLocalFile) && tempLocalFile != _models[nextModelIndex].OutputPath)
                {
                    // File.Copy does not overwrite; the target was deleted in ConvertNextModel
                    // before creation began.
                    File.Copy(tempLocalFile, _models[nextModelIndex].OutputPath);
                    File.Delete(tempLocalFile);
                    tempLocalFile = "";
                }
            }
            catch (Exception ex)
            {
                creator_OnError(ex.Message);
            }

            if (bCanConvertToO3DML && !abortRequested)
            {
                var tmpJob = new MeshLayerTool.Job();
                runMLExportExe = new MeshLayerTool.RunMLExportExe(tmpJob, "SLMeshConverter.exe");
                runMLExportExe.OnStdErrMessage += OnMLExportExeMessage;
                runMLExportExe.OnStdOutMessage += OnMLExportExeMessage;
                runMLExportExe.OnCompleted += OnMLExportExeFinished;

                var inputFile = _models[nextModelIndex].OutputPath;
                var outputFile = Path.ChangeExtension(inputFile, ".o3dml");
                // Input is the .3dml just written and output the same path with the .o3dml
                // extension, each quoted to allow spaces.
                var commandLine = "-cmd convert -ui 1 -f b3dm -m 2 -mm 0 -in \"" + inputFile + "\" -out \"" + outputFile + "\"";

                runMLExportExe.RunExternalExe(commandLine, null);
            }
            else this.Invoke((MethodInvoker)ConvertNextModel);
        }

        /// <summary>
        /// Warnings are only logged and do not count against the model.
        /// </summary>
        private void creator_OnWarning(string error)
        {
            logger.WarnSL(error);
        }

        /// <summary>
        /// The creator reports a fraction: 0.5 shows as 40 when the second stage is on and 50 when
        /// it is off.
        /// </summary>
        private void creator_OnProgress(double progress)
        {
            this.Invoke((MethodInvoker) (() => { progressBarX.Value = (int) (progress*(bCanConvertToO3DML ? 80 : 100)); }));
        }

        /// <summary>
        /// The count is read by ConvertNextModel when it records this model's result.
        /// </summary>
        private void creator_OnError(string error)
        {
            errorCount++;
            logger.Error(error);
        }

        /// <summary>
        /// Sets the abort flag for ConvertNextModel and asks the creator to stop. If the external
        /// converter is running, it is stopped here and the chain is driven directly, since its
        /// completion handler may not run.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (currentCreator != null) currentCreator.RequestAbort();
            abortRequested = true;
            try
            {
                if (runMLExportExe != null && runMLExportExe.IsRunning())
                {
                    runMLExportExe.Stop();
                    this.Invoke((MethodInvoker)ConvertNextModel);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Writes one JSON status object per line to standard error. Types used here are 0 for
        /// status, 2 for abort, 3 for warnings and 4 for errors; progress is on a 0–100 scale.
        /// </summary>
        private static void OutputStatus(double progress, string context, int type = 0, string message = null, string[] msgParams = null)
        {
            var status = new StatusMessage
            {
                Progress = progress,
                Context = context,
                Type = type,
                Message = message,
                Params = msgParams
            };
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(status);
            Console.Error.WriteLine(json);
        }


        /// <summary>
        /// Volatile because it is set by RequestCliAbort while ConvertNoUI polls it in its wait
        /// loops.
        /// </summary>
        private static volatile bool cliAbortRequested = false; // Flag for CLI abort

        internal static void RequestCliAbort()
        {
            cliAbortRequested = true;
            OutputStatus(0, "Conversion aborted", 2, "User requested abort");
        }

        /// <summary>
        /// Headless counterpart of the dialog flow, run synchronously on the calling thread.
        /// Returns false for a null or empty list, on abort, or if any model fails; when all
        /// succeed, prints each output path on its own line to standard output.
        /// </summary>
        internal static bool ConvertNoUI(List<FBXModel> models, Action<int, string> onProgress)
        {
            if (models == null || models.Count == 0) return false;
            cliAbortRequested = false;
            bool bCanConvertToO3DML = false;
            try
            {
                bCanConvertToO3DML = ((byte[])Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Skyline\\TerraExplorer Globals", "EnableConvertToO3dml", 0))[0] == 1;
            }
            catch { }

            for (int i = 0; i < models.Count; i++)
            {
                if (cliAbortRequested)
                {
                    return false;
                }

                var model = models[i];
                // Captured and incremented by the error handler below, so it counts only this
                // model's errors.
                int errorCount = 0;
                string context = $"Converting {i + 1} of {models.Count}";
                OutputStatus(0, context);
                if (onProgress != null) onProgress(0, context);

                var creator = new _3DMLCreator();
                creator.OnError += delegate (string error)
                {
                    errorCount++;
                    OutputStatus(0, null, 4, error); // error
                };
                creator.OnWarning += delegate (string warning)
                {
                    OutputStatus(0, null, 3, warning); // warning
                };

                // Scales the creator's fraction to the 0–80 band when the second stage follows,
                // otherwise 0–100.
                creator.OnProgress += delegate (double progress)
                {
                    OutputStatus(progress * (bCanConvertToO3DML ? 80 : 100), "Converting to 3DML");
                };

                // Set from the creator's completion event; the wait loop below polls it every 100
                // ms.
                bool creationFinished = false;
                Exception creationException = null;
                creator.OnFinished += delegate { creationFinished = true; };

                string wkt = model.Projection == null ? null : model.Projection.WKT;

                creator.AddBIMDataSource(model.Title, model.InputPath, wkt, model.X.GetValueOrDefault(),
                    model.Y.GetValueOrDefault(), model.Altitude, model.Scale, null,
                                                (model.AltitudeUnits == AltitudeUnits.Meter
                                                     ? AltitudeUnitTypeCode.Meter
                                                     : AltitudeUnitTypeCode.Foot), model.PalettePath);

                creator.ProjectionWKT = wkt;

                if (string.Equals(Path.GetExtension(model.OutputPath), ".o3dml", StringComparison.CurrentCultureIgnoreCase))
                    model.OutputPath = Path.ChangeExtension(model.OutputPath, ".3dml");

                if (File.Exists(model.OutputPath))
                {
                    try
                    {
                        File.Delete(model.OutputPath);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Error deleting existing file: " + ex.Message);
                        model.ConversionSucceded = false;
                        // The model is marked failed and skipped, which also makes the final
                        // result false.
                        continue;
                    }
                }

                string destFile = model.OutputPath;
                try
                {
                    DriveInfo df = new DriveInfo(Path.GetPathRoot(model.OutputPath));
                    if (df.DriveType == DriveType.Network)
                    {
                        var inputSize = new FileInfo(model.InputPath).Length;
                        var localTempName = Path.GetTempFileName();

                        df = new DriveInfo(Path.GetPathRoot(localTempName));
                        if (df.AvailableFreeSpace >= inputSize * 4) destFile = localTempName;
                        else destFile = model.OutputPath; // not enough space for local temp file
                    }
                }
                catch
                {
                    destFile = model.OutputPath;
                }

                creator.BeginCreation(destFile);

                while (!creationFinished && creationException == null && !cliAbortRequested)
                {
                    Thread.Sleep(100);
                }

                if (cliAbortRequested)
                {
                    if (creator != null)
                    {
                        // The abort request is best effort; the method returns false whether or
                        // not it succeeds.
                        try { creator.RequestAbort(); } catch { }
                    }
                    model.ConversionSucceded = false;
                    return false;
                }

                // Same staging as the dialog path: copy the local temp result to the target and
                // delete the temp file, counting a failure as an error.
                if (!string.IsNullOrEmpty(destFile) && destFile != model.OutputPath)
                {
                    try
                    {
                        File.Copy(destFile, model.OutputPath);
                        File.Delete(destFile);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Error copying temp file: " + ex.Message);
                        errorCount++;
                    }
                }

                if (creationException != null)
                {
                    OutputStatus(0, null, 4, "Creation failed", new[] { creationException.Message });
                    model.ConversionSucceded = false;
                }
                else
                {
                    // Unlike the dialog path, the .o3dml stage runs only when the first stage
                    // reported no errors.
                    if (bCanConvertToO3DML && errorCount == 0)
                    {
                        OutputStatus(80, "Converting to o3DML");
                        var tmpJob = new MeshLayerTool.Job();
                        var runMLExportExe = new MeshLayerTool.RunMLExportExe(tmpJob, "SLMeshConverter.exe");

                        bool converterFinished = false;
                        bool converterSuccess = false;
                        // Starts at 80 so warnings sent before any progress line carry the start
                        // of the second band.
                        int converterProgressPercent = 80;

                        Action<string> messageHandler = (msg) =>
                        {
                            try
                            {
                                var parsedMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg);
                                try
                                {
                                    var progress = (double)parsedMessage.Progress;
                                    if ((int)progress > 0)
                                    {
                                        // Same mapping as the dialog handler: converter progress
                                        // 50 gives 90.
                                        converterProgressPercent = (int)(80 + (progress / 5));
                                        OutputStatus(converterProgressPercent, "Converting to o3DML");
                                    }
                                }
                                catch { }

                                try
                                {
                                    var type = (int)parsedMessage.Type;
                                    if (type >= 3) // warning or error
                                    {
                                        var message = (string)parsedMessage.Message;
                                        string[] param = null;
                                        try
                                        {
                                            param = (string[])parsedMessage.Params.ToObject<string[]>();
                                        }
                                        catch (Exception) { }

                                        OutputStatus(converterProgressPercent, null, type, message, param);
                                    }
                                }
                                catch { }
                            }
                            catch { }
                        };

                        runMLExportExe.OnStdErrMessage += messageHandler;
                        runMLExportExe.OnStdOutMessage += messageHandler;
                        runMLExportExe.OnCompleted += (res) =>
                        {
                            // Both flags are written here from the converter's completion and read
                            // by the polling loop below.
                            converterSuccess = res.IsSuccess;
                            converterFinished = true;
                        };

                        var inputFile = model.OutputPath;
                        var outputFile = Path.ChangeExtension(inputFile, ".o3dml");
                        var commandLine = "-cmd convert -ui 1 -f b3dm -m 2 -mm 0 -in \"" + inputFile + "\" -out \"" + outputFile + "\"";

                        runMLExportExe.RunExternalExe(commandLine, null);

                        while (!converterFinished && !cliAbortRequested)
                        {
                            Thread.Sleep(100);
                        }

                        if (cliAbortRequested)
                        {
                            try { runMLExportExe.Stop(); } catch { }
                            model.ConversionSucceded = false;
                            tmpJob.Dispose();
                            return false;
                        }

                        // The .3dml is replaced only when the converter reports success and the
                        // .o3dml exists; otherwise the model keeps its .3dml output.
                        if (converterSuccess && File.Exists(outputFile))
                        {
                            try
                            {
                                File.Delete(inputFile);
                            }
                            catch { }
                            model.OutputPath = outputFile;
                        }

                        tmpJob.Dispose();
                    }

                    // Converter errors reported as messages do not change errorCount, so only
                    // first-stage and copy errors decide the result.
                    model.ConversionSucceded = errorCount == 0;
                    if (model.ConversionSucceded)
                    {
                        OutputStatus(100, "Conversion complete");
                    }
                }
            }

            // Any model skipped, failed or left unset makes the whole run fail, and then no paths
            // are printed.
            var allSuccess = models.All(m => m.ConversionSucceded);
            if (allSuccess)
            {
                OutputStatus(100, "All conversions completed successfully");
                foreach (var model in models.Where(m => m.ConversionSucceded))
                {
                    // Standard output carries only these paths; all status goes to standard error.
                    Console.WriteLine(model.OutputPath);
                }
            }            
            return allSuccess;
        }
    }
}
