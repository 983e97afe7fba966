/*
 * Stand-in for the maker's 3DML SDK (_3DML.Api), which can't be had: the creator writes its
 * output file on its own thread from the input file and the parameters it was given (a text
 * header, then the input's bytes), reporting progress from 0 to 1. It reads no model, so it
 * finds no pivot.
 */
using System;
using System.IO;
using System.Threading;

namespace _3DML.Api
{
    public enum AltitudeUnitTypeCode { Meter, Foot }

    public struct LayerPivot
    {
        public double X;
        public double Y;
        public double? Height;
        public string WKT;
    }

    public class _3DMLCreator
    {
        string header = "";
        string inputPath;
        volatile bool abortRequested;

        public event Action<string> OnError;
#pragma warning disable 67 // the stand-in has nothing to warn of
        public event Action<string> OnWarning;
#pragma warning restore 67
        public event Action<double> OnProgress;
        public event Action OnFinished;

        public string ProjectionWKT { get; set; }

        public LayerPivot? GetLayerPivot(string path, double unitScale)
        {
            return null;
        }

        public void AddBIMDataSource(string title, string path, string wkt, double x, double y, double altitude,
            double scale, object options, AltitudeUnitTypeCode altitudeUnits, string palettePath)
        {
            inputPath = path;
            header += "Title: " + title + "\nInput: " + path + "\nWKT: " + wkt + "\nX: " + x + "\nY: " + y
                + "\nAltitude: " + altitude + " " + altitudeUnits + "\nScale: " + scale + "\nPalette: " + palettePath + "\n";
        }

        public void BeginCreation(string outputPath)
        {
            new Thread(() =>
            {
                try
                {
                    var input = File.ReadAllBytes(inputPath);
                    using (var output = File.Create(outputPath))
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(header + "Projection: " + ProjectionWKT + "\n\n");
                        output.Write(text, 0, text.Length);
                        const int steps = 10;
                        for (int step = 0; step < steps && !abortRequested; step++)
                        {
                            OnProgress?.Invoke((double)step / steps);
                            int start = (int)((long)input.Length * step / steps);
                            output.Write(input, start, (int)((long)input.Length * (step + 1) / steps) - start);
                            Thread.Sleep(50);
                        }
                    }
                    if (!abortRequested)
                        OnProgress?.Invoke(1.0);
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    OnError?.Invoke(e.Message);
                }
                OnFinished?.Invoke();
            }) { IsBackground = true }.Start();
        }

        public void RequestAbort()
        {
            abortRequested = true;
        }
    }
}
