/*
 * Stand-in for the host globe application's API, which can't be had. The host counts as running
 * when its settings file is there: <ApplicationData>/SGWorld/settings.txt (Mono: ~/.config),
 * lines of "name=value"; AltitudeAndDistance (0 meters, 1 feet) and WellKnownText (the terrain's
 * projection) are read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SGWorldAPI
{
    public class SGWorld
    {
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SGWorld", "settings.txt");

        // The running host, or null when it doesn't run.
        public static SGWorld Running()
        {
            return File.Exists(SettingsPath) ? new SGWorld(File.ReadAllLines(SettingsPath)) : null;
        }

        SGWorld(string[] lines)
        {
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                    settings[parts[0].Trim()] = parts[1].Trim();
            }
            Terrain = new Terrain { CoordinateSystem = new CoordinateSystem { WellKnownText = GetText("WellKnownText") } };
        }

        public Terrain Terrain { get; }

        // An option missing from the file reads 0, as an unset option does.
        public object GetOptionParam(string name)
        {
            var text = GetText(name);
            return text == null ? 0 : int.TryParse(text, out var number) ? (object)number : text;
        }

        string GetText(string name)
        {
            return settings.TryGetValue(name, out var value) ? value : null;
        }
    }

    public class Terrain
    {
        public CoordinateSystem CoordinateSystem { get; set; }
    }

    public class CoordinateSystem
    {
        public string WellKnownText { get; set; }
    }
}
