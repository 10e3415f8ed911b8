/*
 * Console program that picks the driver whose part names include the first argument, wires it to a
 * shared FPGA object and writes the image file to the part's first memory region. It lists the
 * driver's regions and build queue, then powers up. It runs each queued step, reads the region
 * back and compares it with the image, then powers down. Exit code 2 marks bad input, 1 a failed
 * step or a mismatch, 0 an equal read-back.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoPhy;
using AlgoSiuEFx32;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Efr32Example
{
    /// <summary>
    /// A short console host that runs a driver on the programmer stand-in:
    /// Efr32Example &lt;part name&gt; &lt;image file&gt; [&lt;part name of the chip in the socket&gt;]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Programs, verifies and reads back the image on the part's Main Flash; 0 when it reads back equal.
        /// </summary>
        public static int Main(string[] args)
        {
            // Both the part name and the image path are required; the third argument is optional.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: <part name> <image file> [<part name of the chip in the socket>]");
                return 2;
            }
            var fpga = new VhdlMB3_V03Api();
            // All three drivers share the one fpga object, so the socket, rails and reads below
            // act on the same state whichever driver is chosen.
            AlgoEFx32[] drivers =
            {
                ProgrammerHost.Join(new AlgoEfr32Bg(), fpga),
                ProgrammerHost.Join(new AlgoEfr32Mg(), fpga),
                ProgrammerHost.Join(new AlgoEfr32Mg21(), fpga)
            };
            var driver = drivers.FirstOrDefault(d => d.PartNames.Contains(args[0]));
            // Without a third argument the socket holds the selected part itself; with one, the
            // chip in the socket can differ from the part being programmed.
            var chipPart = args.Length > 2 ? drivers.FirstOrDefault(d => d.PartNames.Contains(args[2])) : driver;
            if (driver == null || chipPart == null)
            {
                Console.WriteLine($"Unknown part name. Known parts: {string.Join(", ", drivers.SelectMany(d => d.PartNames))}");
                return 2;
            }
            var image = File.ReadAllBytes(args[1]);
            // Region 0 is treated as Main Flash; for example, a 600-byte image against a 512-byte
            // region is rejected before anything is powered.
            var mainFlash = driver.MemoryRegions[0];
            if (image.Length > mainFlash.Size)
            {
                Console.WriteLine($"The image ({image.Length} bytes) is larger than {mainFlash.Name} ({mainFlash.Size} bytes).");
                return 2;
            }
            // The chip goes into the socket before any driver step runs.
            ProgrammerHost.PutChipInSocket(fpga, chipPart);

            var errors = new Collection<DriverValidationError>();
            Console.WriteLine($"Driver: {driver.Name}, part {args[0]}, DriverId 0x{driver.DriverId:X8}, valid: {driver.Validate(ref errors)}");
            Console.WriteLine($"Adapters: {string.Join(", ", driver.AdapterIds)}");
            foreach (var region in driver.MemoryRegions)
            {
                Console.WriteLine($"Region {region.Name}: 0x{region.MemoryMapOffset:X8}, {region.Size} bytes, slices of {region.SliceSizeBytes}");
            }
            // The full flow is built for region index 0 only.
            var queue = ((IDriverOperationQueue)driver).ConstructOperationQueue(ExecutionFlowType.TypeFullFlow, new[] { 0 });
            Console.WriteLine($"Queue: {string.Join(", ", queue.Select(Describe))}");

            try
            {
                driver.PowerUp.Run();
                PrintRails("Power Up", fpga);
                foreach (var step in queue)
                {
                    // Steps with an operation run it directly; region marker steps carry an index
                    // into MemoryRegions instead.
                    if (step.Operation != null)
                    {
                        ((IRun)step.Operation).Run();
                    }
                    else
                    {
                        // StartRegion programs the region, EndRegion verifies it
                        var region = driver.MemoryRegions[step.Regions[0]];
                        // Any marker type other than StartRegion is handled as a verify.
                        var operation = step.Type == DriverOperationType.StartRegion ? "Program" : "Verify";
                        ProgrammerHost.Consume(region, image, fpga, ProgrammerHost.Operation<IConsumeDataV3>(region, operation));
                    }
                    Console.WriteLine($"{Describe(step)}: pass");
                }
                // Only image.Length bytes are read back, so flash beyond the image does not affect
                // the result.
                bool equal = ProgrammerHost.Read(mainFlash, image.Length).SequenceEqual(image);
                Console.WriteLine($"Read back {mainFlash.Name}: {(equal ? "equals the image" : "differs from the image")}");
                // The blank check runs only when the driver exposes a region with exactly this
                // name.
                var userData = driver.MemoryRegions.FirstOrDefault(region => region.Name == "User Data Flash");
                if (userData != null)
                {
                    ProgrammerHost.BlankCheck(userData, fpga);
                    Console.WriteLine($"Blank check {userData.Name}: pass");
                }
                Console.WriteLine($"Device info: {driver.CollectDeviceInfo()}");
                driver.PowerDown.Run();
                PrintRails("Power Down", fpga);
                return equal ? 0 : 1;
            }
            catch (ViperException e)
            {
                Console.WriteLine($"Failed: {e.ErrorCode}: {e.Message}");
                // A ViperException still powers the part down before returning 1.
                driver.PowerDown.Run();
                PrintRails("Power Down", fpga);
                return 1;
            }
        }

        private static string Describe(DriverOperation step)
        {
            // Operation steps show their name and region steps their indices, e.g. "StartRegion
            // 0".
            return $"{step.Type} {step.Operation?.Name ?? string.Join(",", step.Regions)}";
        }

        private static void PrintRails(string step, VhdlMB3Api fpga)
        {
            // Shows the VCC and VIO values the FPGA reports after the named power step.
            Console.WriteLine($"{step}: VCC {fpga.VccVolts} V, VIO {fpga.VioVolts} V");
        }
    }
}
