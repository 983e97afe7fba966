// Adds a Title property to a zip, signs it with a PFX (and a time-stamp URL when given), then
// prints what the verifiers read back.
// Usage: DrariNorExample.exe <package.zip> <cert.pfx> <password> [timeStampURL]
using System;
using System.Collections.Generic;
using System.IO;
using DrariNor;

class Program
{
    static int Main(string[] args)
    {
        var package = args[0];
        ZipSigning.AddPropertiesFileToZip(package, new Dictionary<string, string> { { "Title", Path.GetFileNameWithoutExtension(package) } });
        if (!ZipSigning.SignPRIDAVO(package, args[1], args[2], timeStampURL: args.Length > 3 ? args[3] : null))
            return 1;

        Print("Properties", ZipSigning.ReadPropertiesFromZip(package));
        Print("Signature properties", ZipSigning.ReadSignaturePropertiesFromZip(package));
        var info = new DrariNorInfo(package, (stage, percent) => Console.WriteLine("  " + stage + ": " + percent + "%"));
        var verified = info.VerifyEntireFile();
        Console.WriteLine("Status: " + info.EntireFileStatus);
        return verified ? 0 : 2;
    }

    static void Print(string title, Dictionary<string, string> values)
    {
        Console.WriteLine(title + ":");
        foreach (var pair in values)
            Console.WriteLine("  " + pair.Key + ": " + pair.Value);
    }
}
