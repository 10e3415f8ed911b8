/*
 * Joins each EFR32 driver to a fresh VhdlMB3_V03Api through ProgrammerHost.Join, with no chip in a
 * socket, and checks what it declares about itself: its part names, its adapter ids, a driver id
 * that no other driver shares, and the memory regions it builds, which must then pass the driver's
 * own Validate.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoPhy;
using AlgoSiuEFx32;
using DataIO.Viper.DriverInterface.Driver;
using Efr32Example;
using Xunit;

namespace Efr32Drivers.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void EachDriverListsItsPartsAndAdaptersUnderItsOwnDriverId()
        {
            var fpga = new VhdlMB3_V03Api();
            var bg = ProgrammerHost.Join(new AlgoEfr32Bg(), fpga);
            var mg = ProgrammerHost.Join(new AlgoEfr32Mg(), fpga);
            var mg21 = ProgrammerHost.Join(new AlgoEfr32Mg21(), fpga);

            Assert.Equal(new[] { "EFR32BG22C224F512GM32-C", "EFR32BG22C224F512IM32-C" }, bg.PartNames);
            Assert.Equal(new[] { "120126", "320126" }, bg.AdapterIds);
            Assert.Equal(new[] { "EFR32MG21A010F1024IM32" }, mg21.PartNames);
            Assert.Equal(new[] { "120131" }, mg21.AdapterIds);
            // Distinct collapses equal ids, so any two drivers sharing a DriverId would leave
            // fewer than 3.
            Assert.Equal(3, new[] { bg.DriverId, mg.DriverId, mg21.DriverId }.Distinct().Count());
        }

        [Theory]
        [InlineData(typeof(AlgoEfr32Bg), "Main Flash 0x0 524288, User Data Flash 0xFE00000 1024")]
        [InlineData(typeof(AlgoEfr32Mg), "Main Flash 0x0 524288, User Data Flash 0xFE00000 1024")]
        [InlineData(typeof(AlgoEfr32Mg21), "Main Flash 0x0 1048576")]
        public void InitBuildsTheRegionsAndTheDriverValidates(Type driverType, string regions)
        {
            var driver = ProgrammerHost.Join((AlgoEFx32)Activator.CreateInstance(driverType), new VhdlMB3_V03Api());
            var errors = new Collection<DriverValidationError>();

            // Each region prints as name, hex offset and size in bytes; 524288 is 512 KiB, 1048576
            // is 1 MiB, and the X format gives 0xFE00000 with no leading zeros.
            Assert.Equal(regions, string.Join(", ", driver.MemoryRegions.Select(r => $"{r.Name} 0x{r.MemoryMapOffset:X} {r.Size}")));
            // Validate fills the collection it gets by ref, so the test needs both a true result
            // and nothing added.
            Assert.True(driver.Validate(ref errors));
            Assert.Empty(errors);
        }
    }
}
