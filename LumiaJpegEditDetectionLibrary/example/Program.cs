using Lumia.JpegEditDetectionLibrary;
using System;
using System.IO;

namespace JpegEditDetectionExample
{
    /// <summary>
    /// stamp IN OUT [Created|Reframed|Edited]: writes IN with the edit detection record to OUT.
    /// detect FILE: prints the Detect result by name.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "stamp")
            {
                ActionCodes action = args.Length > 3 ? (ActionCodes)Enum.Parse(typeof(ActionCodes), args[3]) : ActionCodes.Created;
                File.WriteAllBytes(args[2], JpegEditDetection.AddEditDetectionCode(File.ReadAllBytes(args[1]), action));
                return 0;
            }

            if (args.Length == 2 && args[0] == "detect")
            {
                JpegEditDetection.EditDetectionResult result = JpegEditDetection.Detect(args[1]);
                string names = "";

                // The values are bits combined with |, so each set bit is named.
                foreach (JpegEditDetection.EditDetectionResult flag in Enum.GetValues(typeof(JpegEditDetection.EditDetectionResult)))
                {
                    if ((result & flag) != 0)
                    {
                        names += (names.Length > 0 ? ", " : "") + flag;
                    }
                }

                Console.WriteLine(result == 0 ? "0 (no change detected)" : names);
                return 0;
            }

            Console.Error.WriteLine("usage: stamp IN OUT [Created|Reframed|Edited] | detect FILE");
            return 2;
        }
    }
}
