/*
 * Stand-in for the maker's 3DML SDK UI library (_3DML.UI.Base), which can't be had: projections,
 * the localized property-grid attributes (keys looked up in the program's Properties.Resources),
 * the scale converter, log4net loggers and the logger that writes to the parent process's pipe
 * (standard error).
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using log4net;

namespace _3DML.UI.Base
{
    public enum AltitudeUnits { Meter, Feet }

    [TypeConverter(typeof(TypeConverters.ProjectionConverter))]
    public class Projection
    {
        const string Wgs84 = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],"
            + "AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],"
            + "UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]]";

        public Projection(int epsg, bool isProjected)
        {
            if (epsg != 4326)
                throw new NotSupportedException("EPSG:" + epsg);
            WKT = Wgs84;
        }

        public Projection(string wkt)
        {
            WKT = wkt;
        }

        public string WKT { get; private set; }

        public override string ToString()
        {
            return WKT;
        }
    }

    static class LocalizedText
    {
        static readonly Assembly Program = Assembly.GetEntryAssembly();
        static readonly ResourceManager Resources = Program == null ? null
            : new ResourceManager(Program.GetName().Name + ".Properties.Resources", Program);

        public static string Get(string key)
        {
            try
            {
                return Resources?.GetString(key, CultureInfo.CurrentUICulture) ?? key;
            }
            catch (MissingManifestResourceException)
            {
                return key;
            }
        }
    }

    public class LocalizedCategoryAttribute : CategoryAttribute
    {
        public LocalizedCategoryAttribute(string key) : base(key) { }

        protected override string GetLocalizedString(string value)
        {
            return LocalizedText.Get(value);
        }
    }

    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        public LocalizedDisplayNameAttribute(string key) : base(key) { }

        public override string DisplayName => LocalizedText.Get(DisplayNameValue);
    }

    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string key) : base(key) { }

        public override string Description => LocalizedText.Get(DescriptionValue);
    }

    // A scale given as a number or as a ratio "a:b".
    public class ScaleStringConverter : DoubleConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var parts = (value as string)?.Split(':');
            if (parts?.Length == 2)
                return double.Parse(parts[0], culture) / double.Parse(parts[1], culture);
            return base.ConvertFrom(context, culture, value);
        }
    }

    public static class Logger
    {
        public static ILog CreateLoggerForCurrentClass()
        {
            return LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType);
        }
    }

    public static class LoggerExtensions
    {
        public static void WarnSL(this ILog log, string message)
        {
            log.Warn(message);
        }
    }
}

namespace _3DML.UI.Base.Controller
{
    // Writes log lines to standard error, the pipe that the parent process reads.
    public class SLPipeLoggerWrapper
    {
        public enum Severity { Warning, Error }

        public void Log(Severity severity, string message)
        {
            Console.Error.WriteLine(severity + ": " + message);
        }
    }
}

namespace _3DML.UI.TypeConverters
{
    // Lets a property grid edit a projection as its WKT text.
    public class ProjectionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string wkt ? new Base.Projection(wkt) : base.ConvertFrom(context, culture, value);
        }
    }
}
