// The README's example: reports the INF files of a driver package folder, tests the package's
// signability for the operating systems given, and generates its catalogs when it is signable.
namespace Microsoft.UniversalStore.HardwareWorkflow.Examples
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.UniversalStore.HardwareWorkflow.InfReader;
    using Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder;

    public static class Program
    {
        /// <summary>
        /// Returns 0 when the package is signable, 1 when it is not and 2 on a usage error; a bad
        /// OS name or an INF that fails to load ends the program with an unhandled exception.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PackageReport <driver package folder> <OperatingSystemsV2 name>...");
                return 2;
            }

            // Enum.Parse matches names case-sensitively, so each argument must be spelled as an
            // OperatingSystemsV2 member; repeated names collapse in the set.
            var operatingSystems = new HashSet<OperatingSystemsV2>(args.Skip(1).Select(name => (OperatingSystemsV2)Enum.Parse(typeof(OperatingSystemsV2), name)));

            // As the tests show, the search descends into subfolders and skips autorun.inf and
            // packed .inf_ files.
            foreach (var path in Inf.GetInfFilePathsFromDirectory(args[0]))
            {
                var inf = Inf.Load(path);
                // The slashes in MM/dd/yyyy stand for the current culture's date separator, so
                // under de-DE, for example, the date prints with dots.
                Console.WriteLine("{0}: provider {1}, DriverVer {2:MM/dd/yyyy} {3}", Path.GetFileName(path), inf.Provider, inf.DriverVer.Date, inf.DriverVer.Version);
                foreach (var modelsSection in inf.ModelsSections)
                {
                    foreach (var device in modelsSection.Devices)
                    {
                        // One line per device, under the models section it came from; the hardware
                        // ID comes back lowercased.
                        Console.WriteLine("  [{0}] {1}: {2}", modelsSection.GenericSection.Name, device.DeviceDescription, device.HardwareId);
                    }
                }
            }

            using (var package = new DriverPackageInfo(args[0], operatingSystems))
            {
                List<string> errors, warnings;
                var signable = package.TestSignability(out errors, out warnings);
                errors.ForEach(error => Console.WriteLine("error: " + error));
                warnings.ForEach(warning => Console.WriteLine("warning: " + warning));
                Console.WriteLine(signable ? "signable" : "not signable");

                // Catalogs are generated only for a signable package, while it is still open
                // inside the using block.
                if (signable)
                {
                    foreach (string catalog in package.GenerateCatalogs())
                    {
                        Console.WriteLine("catalog: " + catalog);
                    }
                }

                return signable ? 0 : 1;
            }
        }
    }
}
