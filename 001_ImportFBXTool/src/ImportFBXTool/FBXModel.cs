/*
 * Holds the settings for converting one model file to a 3DML output, shown in a property grid
 * through localized category, name and description attributes. The constructor fills in defaults
 * for output path, projection, altitude units and scale. When Program.SGWorld is set, it takes the
 * altitude units and coordinate system from it. It then reads the layer pivot to set the position.
 * Changing AltitudeUnits later reads the pivot again.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;
using _3DML.UI.Base;
using UIBase = _3DML.UI.Base;
using UITC = _3DML.UI.TypeConverters;
using Microsoft.Win32;
using _3DML.Api;

namespace ImportFBXTool
{
    class FBXModel
    {
        public FBXModel(string path) : this(path, false) { }

        public FBXModel(string path, bool noUI)
        {
            this.InputPath = path;
            var enableO3dml = false;
            // Only a first byte of 1 selects o3dml. A missing key or value, a non-byte-array value
            // or an empty array throws, and the empty catch keeps the 3dml default.
            try { enableO3dml = ((byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\Skyline\TerraExplorer Globals", "EnableConvertToO3dml", 0))[0] == 1; }
            catch (Exception) { }
            // For example, C:\models\house.fbx becomes C:\models\house.3dml, or house.o3dml when
            // the flag is on.
            this.OutputPath = Path.ChangeExtension(InputPath, enableO3dml ? "o3dml" : "3dml");
            this.Projection = new _3DML.UI.Base.Projection(4326, false);
            this.AltitudeUnits = AltitudeUnits.Meter;
            this.Scale = 1.0;
            Title = System.IO.Path.GetFileNameWithoutExtension(InputPath);
            if (Program.SGWorld != null)
            {
                // This writes the backing field, not the property, so the setter does not call
                // updatePivot here. The pivot is read once below. An option value of 0 means
                // meters and any other value means feet.
                this._altitudeUnits = (int)Program.SGWorld.GetOptionParam("AltitudeAndDistance") == 0 ? AltitudeUnits.Meter : AltitudeUnits.Feet;
                if (!String.IsNullOrEmpty(Program.SGWorld.Terrain.CoordinateSystem.WellKnownText))
                    this.Projection = new _3DML.UI.Base.Projection(Program.SGWorld.Terrain.CoordinateSystem.WellKnownText);
            }

            // With noUI the same pivot read runs without the processing form and reports errors to
            // standard error instead of a message box.
            if (!noUI)
            {
                try
                {
                    ProcessingForm.ShowParsingBIM();
                    updatePivot();
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message);
                }
                finally
                {
                    // The form is hidden even when the pivot read throws.
                    ProcessingForm.HideParsingBIM();
                }
            }
            else
            {
                try
                {
                    updatePivot();
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine("Error reading BIM pivot: " + exc.Message);
                }
            }
        }

        private void updatePivot()
        {
            // The factor passed is 1 for meters and 0.3048, meters per foot, for feet.
            LayerPivot? pivot = new _3DMLCreator().GetLayerPivot(InputPath, (_altitudeUnits == AltitudeUnits.Meter ? 1 : 0.3048));
            if (pivot != null)
            {
                X = pivot.Value.X;
                Y = pivot.Value.Y;
                // A pivot without a height leaves Altitude unchanged, which is 0 on first
                // construction.
                if (pivot.Value.Height != null)
                    Altitude = pivot.Value.Height.Value;
                try
                {
                    // An empty or unparsable WKT keeps the projection chosen earlier, from the
                    // session or the default.
                    if (!String.IsNullOrEmpty(pivot.Value.WKT))
                        Projection = new _3DML.UI.Base.Projection(pivot.Value.WKT);
                }
                catch { }
            }
        }

        
        [LocalizedCategory("General")]
        [LocalizedDisplayName("InputPath")]
        [LocalizedDescription("InputPathDescription")]
        public string InputPath { get; set; }

        [LocalizedCategory("General")]
        [LocalizedDisplayName("Title")]
        [LocalizedDescription("TitleDescription")]
        public string Title { get; set; }

        [LocalizedCategory("General")]
        [LocalizedDisplayName("OutputPath")]
        [LocalizedDescription("OutputPathDescription")]
        public string OutputPath { get; set; }

        [LocalizedCategory("General")]
        [LocalizedDisplayName("Scale")]
        [TypeConverter(typeof(ScaleStringConverter))]
        [LocalizedDescription("ScaleDescription")]
        public double Scale { get; set; }

        [LocalizedCategory("General")]
        [LocalizedDisplayName("PaletteFile")]
        [LocalizedDescription("PaletteFileDescription")]
        public string PalettePath { get; set; }

        [LocalizedCategory("Position")]
        [LocalizedDisplayName("CenterX")]
        [LocalizedDescription("CenterXDescription")]
        public double? X { get; set; }

        [LocalizedCategory("Position")]
        [LocalizedDisplayName("CenterY")]
        [LocalizedDescription("CenterYDescription")]
        public double? Y { get; set; }

        [LocalizedCategory("Position")]
        [LocalizedDisplayName("Projection")]
        [LocalizedDescription("ProjectionDescription")]
        public UIBase.Projection Projection { get; set; }

        [LocalizedCategory("Position")]
        [LocalizedDisplayName("Altitude")]
        [LocalizedDescription("AltitudeDescription")]
        public double Altitude { get; set; }

        private AltitudeUnits _altitudeUnits;
        [LocalizedCategory("Position")]
        [LocalizedDisplayName("AltitudeUnits")]
        [LocalizedDescription("AltitudeUnitsDescription")]
        public AltitudeUnits AltitudeUnits
        {
            get { return _altitudeUnits; }
            set
            {
                // Only a real change re-reads the pivot, so X, Y and Altitude follow the new unit
                // factor. Exceptions from that read are not caught here and reach the caller.
                if (_altitudeUnits != value)
                {
                    _altitudeUnits = value;
                    updatePivot();
                }
            }
        }

        /// <summary>
        /// Browsable(false) hides this property from the property grid.
        /// </summary>
        [Browsable(false)]
        public bool ConversionSucceded { get; set; }

        /// <summary>
        /// Returns the file name only, for example house.fbx for C:\models\house.fbx.
        /// </summary>
        public override string ToString()
        {
            return Path.GetFileName(InputPath);
        }
    }
}
