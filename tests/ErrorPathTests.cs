/*
 * Drives a Bench's failure paths by changing one thing on the socket chip or removing the chip,
 * then runs a step and checks the ViperException's ErrorCode and part of its message. The ID check
 * is refused on a wrong device-info word, a wrong AP id or an empty socket. A chip erase is
 * refused on an unexpected MSC status, and a verify is refused on data that differ from what was
 * programmed.
 */
using AlgoFoundation;
using AlgoSiuEFx32;
using DataIO.Viper.DriverInterface.Driver;
using Efr32Example;
using ViperExceptions;
using Xunit;

namespace Efr32Drivers.Tests
{
    public class ErrorPathTests
    {
        [Theory]
        [InlineData("part", ErrorCodes.TagMismatchError, "DI PART")]
        [InlineData("flash size", ErrorCodes.TagMismatchError, "DI FLASH SIZE")]
        [InlineData("AP id", ErrorCodes.SwdError, "ConnectSwd")]
        [InlineData("empty socket", ErrorCodes.SwdError, "ConnectSwd")]
        public void IdCheckRefusesAnotherChip(string other, ErrorCodes code, string message)
        {
            var bench = new Bench<AlgoEfr32Bg>();
            var di = bench.Driver.SiuEFx32Parameters.DiBaseAddress;
            // The chip stays the Bg part apart from this one change, so the error can only come
            // from what each case alters.
            switch (other)
            {
                // A Bench for Mg is built only to borrow its DeviceInfoPart, which is written over
                // the word at DI base + 0x04 of the Bg chip.
                case "part": bench.Chip.WriteWord(di + 0x04, new Bench<AlgoEfr32Mg>().Driver.DeviceInfoPart); break;
                // Mg21's flash size goes into DI base + 0x0C; per the catalogue its main flash is
                // 1048576 bytes against Bg's 524288.
                case "flash size": bench.Chip.WriteWord(di + 0x0C, new Bench<AlgoEfr32Mg21>().Driver.DeviceInfoFlashSize); break;
                // A wrong AP id or a missing chip fails the SWD connection before any device-info
                // tag is compared, so both cases expect SwdError naming ConnectSwd.
                case "AP id": bench.Chip.ApId = 0x24770011; break;
                case "empty socket": bench.Fpga.Socket = null; break;
            }

            var error = Assert.Throws<ViperException>(() => bench.Connect());
            Assert.Equal(code, error.ErrorCode);
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void ChipEraseFailsOnAnotherMscStatus()
        {
            var bench = new Bench<AlgoEfr32Mg21>().Connect();
            // Overwrites the word at MSC base + 0x1C with a value the erase does not take as
            // success, so the erase ends in ChipEraseFailed.
            bench.Chip.WriteWord(bench.Driver.SiuEFx32Parameters.MscBaseAddress + 0x1C, 0x08000009);

            var error = Assert.Throws<ViperException>(() => bench.Driver.EraseOperation.Run());
            Assert.Equal(ErrorCodes.ChipEraseFailed, error.ErrorCode);
        }

        [Fact]
        public void VerifyAgainstOtherDataNamesTheFirstDifferingAddress()
        {
            var bench = new Bench<AlgoEfr32Mg>().Connect();
            var mainFlash = bench.Driver.MemoryRegions[0];
            var image = JobTests.Image(8192);
            ProgrammerHost.Consume(mainFlash, image, bench.Fpga, ProgrammerHost.Operation<IConsumeDataV3>(mainFlash, "Program"));
            // Flipping every bit of one byte after programming leaves exactly one difference for
            // Verify to find.
            image[0x1235] ^= 0xFF;

            var error = Assert.Throws<ViperException>(() =>
                ProgrammerHost.Consume(mainFlash, image, bench.Fpga, ProgrammerHost.Operation<IConsumeDataV3>(mainFlash, "Verify")));
            Assert.Equal(ErrorCodes.DownloadError, error.ErrorCode);
            // The flipped byte is at 0x1235, but the message names 0x1234, the even address just
            // below it.
            Assert.Contains("Address:0x00001234", error.Message);
        }
    }
}
