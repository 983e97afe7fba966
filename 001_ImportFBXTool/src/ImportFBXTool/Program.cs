using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _3DML.UI.Base.Controller;

namespace ImportFBXTool
{
    static class Program
    {
        // The host globe application's API while the host runs, else null.
        internal static SGWorldAPI.SGWorld SGWorld;

        // ImportFBXTool [model ...]: the window; ImportFBXTool /noui model ...: conversion without UI.
        [STAThread]
        static int Main(string[] args)
        {
            SGWorld = SGWorldAPI.SGWorld.Running();

            if (args.Length > 0 && args[0].Equals("/noui", StringComparison.OrdinalIgnoreCase))
            {
                var models = args.Skip(1).Select(path => new FBXModel(Path.GetFullPath(path), true)).ToList();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    ProcessingForm.RequestCliAbort();
                };
                return ProcessingForm.ConvertNoUI(models, null) ? 0 : 1;
            }

            Application.EnableVisualStyles();
            Application.Run(new MainForm(new SLPipeLoggerWrapper(), args));
            return 0;
        }
    }
}
