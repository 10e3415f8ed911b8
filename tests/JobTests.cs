using System;
using System.Linq;
using AlgoFoundation;
using AlgoSiuEFx32;
using DataIO.Viper.DriverInterface.Driver;
using Efr32Example;
using ViperExceptions;
using Xunit;

namespace Efr32Drivers.Tests
{
    public class JobTests
    {
        [Fact]
        public void PowerUpRaisesTheRailsAtTheIoVoltageAndPowerDownDropsThem()
        {
            var bench = new Bench<AlgoEfr32Mg>();

            bench.Driver.PowerUp.Run();
            // The tuple is Vcc, Vio, MbReset and pin EX10; power up sets both rails to 3.3 V and
            // raises reset, and power down returns all four to zero or false.
            Assert.Equal((3.3f, 3.3f, true, false), (bench.Fpga.VccVolts, bench.Fpga.VioVolts, bench.Fpga.MbReset, bench.Fpga.Pins["EX10"]));

            bench.Driver.PowerDown.Run();
            Assert.Equal((0f, 0f, false, false), (bench.Fpga.VccVolts, bench.Fpga.VioVolts, bench.Fpga.MbReset, bench.Fpga.Pins["EX10"]));
        }

        [Fact]
        public void IdCheckOnTheRightChipCapturesTheUniqueIds()
        {
            var driver = new Bench<AlgoEfr32Mg21>().Connect().Driver;

            // The ID check reads four unique words from the chip into UniqueOne to UniqueFour, and
            // these must match the values ProgrammerHost put there.
            Assert.Equal(ProgrammerHost.UniqueIds, new[] { driver.UniqueOne, driver.UniqueTwo, driver.UniqueThree, driver.UniqueFour });
        }

        [Fact]
        public void DeviceInfoIsTheJsonOfTheUniqueIds()
        {
            var driver = new Bench<AlgoEfr32Bg>().Connect().Driver;

            // CollectDeviceInfo writes a Version 1 JSON in which each id is a string of hex bytes,
            // each byte preceded by a space.
            Assert.Equal("{\"Version\":1,\"Data\":{\"UniqueId\":\" 11 22 33\",\"Eui48\":\" 11 22 33 44 55 66\",\"Eui64\":\" 99 AA BB CC DD EE FF 00\"}}",
                driver.CollectDeviceInfo());
        }

        [Fact]
        public void ChipEraseErasesMainFlashThenTheUserDataPageWhereTheDriverHasOne()
        {
            var bg = new Bench<AlgoEfr32Bg>().Connect();
            var mg21 = new Bench<AlgoEfr32Mg21>().Connect();

            bg.Driver.EraseOperation.Run();
            mg21.Driver.EraseOperation.Run();

            // the last MSC command: Bg erases the User Data Flash page after the main flash, Mg21 has none
            Assert.Equal((0x02u, 0x0FE00000u, 0u), MscCommand(bg));
            // The tuple holds the MSC words at +0x10, +0x14 and +0x0C; Mg21 has no User Data
            // Flash, so its last command is the main-flash one.
            Assert.Equal((0x100u, 0u, 0u), MscCommand(mg21));
        }

        /// <summary>
        /// Region 0 gets 263144 bytes, 1000 past 256 KiB; region 1 gets 1024, the whole User Data
        /// Flash per the catalogue.
        /// </summary>
        [Theory]
        [InlineData(0, 262144 + 1000)]
        [InlineData(1, 1024)]
        public void ProgramVerifyAndReadBackARegion(int regionIndex, int imageLength)
        {
            var bench = new Bench<AlgoEfr32Mg>().Connect();
            var region = bench.Driver.MemoryRegions[regionIndex];
            var image = Image(imageLength);

            ProgrammerHost.Consume(region, image, bench.Fpga, ProgrammerHost.Operation<IConsumeDataV3>(region, "Program"));
            ProgrammerHost.Consume(region, image, bench.Fpga, ProgrammerHost.Operation<IConsumeDataV3>(region, "Verify"));

            Assert.Equal(image, ProgrammerHost.Read(region, imageLength));
            // Reads the last byte straight from the chip at the region offset plus length minus 1,
            // for example 0xFE00000 + 1023 for region 1, to show the data landed at its mapped
            // address.
            Assert.Equal(image[^1], bench.Chip.ReadByte((uint)(region.MemoryMapOffset + imageLength - 1)));

            // one range read slice by slice: each slice comes from its own place
            var read = ProgrammerHost.Operation<IProduceDataV3>(region, "Read");
            // Slice offsets count in slices, not bytes, so the region offset divided by the slice
            // size gives the region's first slice; for region 0 these are slices 0 and 1.
            var slices = new[] { 0, 1 }.Select(i => new ProgrammerHost.MultiSlice
            {
                SliceOffset = region.MemoryMapOffset / region.SliceSizeBytes + i,
                Length = region.SliceSizeBytes,
                Data = new byte[region.SliceSizeBytes]
            }).ToArray();
            // The range is begun once, at offset 0, and then both slices are read in turn through
            // the same operation.
            read.BeginRange(region, 0);
            Array.ForEach(slices, read.Read);
            Assert.Equal(image[..(2 * (int)region.SliceSizeBytes)], slices[0].Data.Concat(slices[1].Data));
        }

        [Fact]
        public void BlankCheckPassesOnABlankRegionAndFailsOnAProgrammedOne()
        {
            var bench = new Bench<AlgoEfr32Bg>().Connect();
            var userData = bench.Driver.MemoryRegions[1];

            // A fresh chip is blank, so the first blank check passes, and after 16 programmed
            // bytes the second one throws DownloadError.
            ProgrammerHost.BlankCheck(userData, bench.Fpga);
            ProgrammerHost.Consume(userData, Image(16), bench.Fpga, ProgrammerHost.Operation<IConsumeDataV3>(userData, "Program"));
            var error = Assert.Throws<ViperException>(() => ProgrammerHost.BlankCheck(userData, bench.Fpga));
            Assert.Equal(ErrorCodes.DownloadError, error.ErrorCode);
        }

        [Fact]
        public void SwdDesignReadsWritesAndComparesChipWordsAndDebugPortRegisters()
        {
            var bench = new Bench<AlgoEfr32Mg>().Connect();
            var design = bench.Driver.SiuEFx32Parameters.AlgoSwdDesignSiuEFx32;
            uint word = 0;

            // These design calls return false on success and true on a failure or mismatch; with
            // mask 0xFFFFFF00 the low byte is ignored, so 0x12345678 matches 0x12345600, while a
            // full mask does not.
            Assert.False(design.SWD_WriteMemSet(0x20000000, 0x12345678));
            Assert.False(design.SWD_ReadMemSet(ref word, 0x20000000));
            Assert.Equal(0x12345678u, word);
            Assert.False(design.SWD_CompareMemSet(0x20000000, 0x12345600, 0xFFFFFF00));
            Assert.True(design.SWD_CompareMemSet(0x20000000, 0x12345600, 0xFFFFFFFF));
            Assert.False(design.SWD_Read32(AlgoSwd.SwdCommand.SWD_DP_IDCODE_RD, ref word));
            Assert.Equal(0x6BA02477u, word);

            // a failed read is a failed compare, whatever the data word holds
            bench.Fpga.Socket = null;
            Assert.True(design.SWD_Compare32(AlgoSwd.SwdCommand.SWD_DP_CTRLSTAT_RD, 0, AlgoSwd.SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK));
        }

        internal static byte[] Image(int length)
        {
            // Seeding Random with the length gives the same bytes for the same length on every
            // call.
            var image = new byte[length];
            new Random(length).NextBytes(image);
            return image;
        }

        /// <summary>
        /// Reads three MSC words, at +0x10, +0x14 and +0x0C from the driver's MSC base and in that
        /// order, for comparing as one tuple.
        /// </summary>
        private static (uint, uint, uint) MscCommand<T>(Bench<T> bench) where T : AlgoEFx32, new()
        {
            var msc = bench.Driver.SiuEFx32Parameters.MscBaseAddress;
            return (bench.Chip.ReadWord(msc + 0x10), bench.Chip.ReadWord(msc + 0x14), bench.Chip.ReadWord(msc + 0x0C));
        }
    }
}
