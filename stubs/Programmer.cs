// Stand-in for the programmer's FPGA with its MicroBlaze soft core (the MB3 V03 design), its
// power rails and pins. It only compiles here: the programmer stand-in fills it.
using System;
using System.Collections.Generic;

namespace AlgoPhy
{
    /// <summary>
    /// The I/O voltages a socket can run at.
    /// </summary>
    public enum VoltageLevels
    {
        V1_8,
        V2_5,
        V3_3
    }

    /// <summary>
    /// The MicroBlaze controls.
    /// </summary>
    public enum MBControlE
    {
        MB_RESET
    }

    /// <summary>
    /// The outcome of a MicroBlaze command.
    /// </summary>
    public class MbApiResponse
    {
        /// <summary>
        /// True when the command failed.
        /// </summary>
        public bool Fail { get; set; }

        /// <summary>
        /// What happened.
        /// </summary>
        public string ResponseString { get; set; }
    }

    /// <summary>
    /// The programmer's FPGA: pins, power rails and the MicroBlaze mailbox.
    /// </summary>
    public class VhdlMB3Api
    {
        public void SetPin(string name, bool level) { }
        public void VccPowerUp(float volts) { }
        public void VioPowerUp(float volts) { }
        public void VccPowerDown() { }
        public void VioPowerDown() { }
        public void MBWriteMemory(UInt32 value, UInt32 address, bool flag = false) { }
        public UInt32 MBReadMemory(UInt32 address, bool flag = false) { return 0; }
    }

    /// <summary>
    /// The MB3 V03 FPGA design.
    /// </summary>
    public class VhdlMB3_V03Api : VhdlMB3Api
    {
        public void MBControl(MBControlE control, bool level) { }
        public void StartReadDmaTransfer(byte[] data, int length) { }
    }
}

namespace AlgoBase
{
    using AlgoPhy;

    /// <summary>
    /// A MicroBlaze design that brings its byte code.
    /// </summary>
    public interface IMicroBlaze
    {
        /// <summary>
        /// The byte code the MicroBlaze runs.
        /// </summary>
        byte[] GetByteCode();
    }

    /// <summary>
    /// Loads MicroBlaze byte code into the FPGA.
    /// </summary>
    public static class MicroBlazeHandler
    {
        /// <summary>
        /// Hands the design's byte code to the FPGA.
        /// </summary>
        public static void LoadByteCode(IMicroBlaze microBlaze, VhdlMB3_V03Api api)
        {
        }
    }
}
