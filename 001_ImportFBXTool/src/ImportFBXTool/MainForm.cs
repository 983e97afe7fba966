using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using _3DML.UI.Base.Controller;

namespace ImportFBXTool
{
    // The program's window: the models in a list, the selected one in a property grid, Convert.
    public partial class MainForm : Form
    {
        private readonly SLPipeLoggerWrapper _log;
        private string[] _paths;
        internal readonly List<FBXModel> Models = new List<FBXModel>();

        public MainForm(SLPipeLoggerWrapper log, string[] paths)
        {
            InitializeComponent();
            _log = log;
            _paths = paths;
        }

        protected override void OnShown(EventArgs e)
        {
            if (_paths.Length == 0)
            {
                using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "FBX models (*.fbx)|*.fbx|All files (*.*)|*.*" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        _paths = dialog.FileNames;
                }
            }
            foreach (var path in _paths)
            {
                var model = new FBXModel(path);
                Models.Add(model);
                lstModels.Items.Add(model);
            }
            if (lstModels.Items.Count > 0)
                lstModels.SelectedIndex = 0;
            btnConvert.Enabled = Models.Count > 0;
            base.OnShown(e);
        }

        private void lstModels_SelectedIndexChanged(object sender, EventArgs e)
        {
            propertyGrid.SelectedObject = lstModels.SelectedItem;
        }

        private void btnConvert_Click(object sender, EventArgs e)
        {
            foreach (var model in Models)
                model.ConversionSucceded = false;
            var completed = new ProcessingForm(_log).Convert(Models);
            txtResult.Text = (completed ? "" : "Conversion canceled." + Environment.NewLine) + string.Join(Environment.NewLine,
                Models.Select(m => m.ConversionSucceded ? "Converted: " + m.OutputPath : "Failed: " + m.InputPath));
            propertyGrid.Refresh();
        }
    }
}
