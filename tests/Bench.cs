using AlgoPhy;
using AlgoSiuEFx32;
using DataIO.Viper.DriverInterface.Driver;
using Efr32Example;

namespace Efr32Drivers.Tests
{
    /// <summary>
    /// A driver joined to the programmer stand-in as the example joins it, with a chip of its part in the socket.
    /// </summary>
    internal class Bench<T> where T : AlgoEFx32, new()
    {
        public readonly VhdlMB3_V03Api Fpga = new VhdlMB3_V03Api();
        public readonly T Driver;
        public readonly SocketChip Chip;

        public Bench()
        {
            // The chip is built from the joined driver, so it can only be put in the socket after
            // Join.
            Driver = ProgrammerHost.Join(new T(), Fpga);
            Chip = ProgrammerHost.PutChipInSocket(Fpga, Driver);
        }

        /// <summary>
        /// Powers up and runs the ID check, as the queue starts.
        /// </summary>
        public Bench<T> Connect()
        {
            // Power has to be up before the ID check, which opens SWD to the chip.
            Driver.PowerUp.Run();
            ((IRun)Driver.PreRegionOperations[0]).Run();
            return this;
        }
    }
}
