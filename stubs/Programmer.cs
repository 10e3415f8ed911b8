// Stand-in for the programmer's FPGA with its MicroBlaze soft core (the MB3 V03 design), its power
// rails and pins, and for the EFR32 chip in its socket. It plays the part of the MicroBlaze SWD
// byte code in the mailbox protocol that AlgoSwdDesignSiuEFx32 drives, against the chip's SWD
// registers and memory; every answer comes from what it was given and what was written to it.
using System;
using System.Collections.Generic;
using System.Linq;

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
    /// The programmer's FPGA: pins, power rails and the MicroBlaze mailbox words.
    /// </summary>
    public class VhdlMB3Api
    {
        protected readonly Dictionary<UInt32, UInt32> Mailbox = new Dictionary<UInt32, UInt32>();

        /// <summary>
        /// The pin levels, by pin name.
        /// </summary>
        public Dictionary<string, bool> Pins { get; } = new Dictionary<string, bool>();

        /// <summary>
        /// The VCC rail in volts; 0 when down.
        /// </summary>
        public float VccVolts { get; private set; }

        /// <summary>
        /// The VIO rail in volts; 0 when down.
        /// </summary>
        public float VioVolts { get; private set; }

        /// <summary>
        /// Drives a pin.
        /// </summary>
        public void SetPin(string name, bool level)
        {
            Pins[name] = level;
        }

        /// <summary>
        /// Raises the VCC rail.
        /// </summary>
        public void VccPowerUp(float volts)
        {
            VccVolts = volts;
        }

        /// <summary>
        /// Raises the VIO rail.
        /// </summary>
        public void VioPowerUp(float volts)
        {
            VioVolts = volts;
        }

        /// <summary>
        /// Drops the VCC rail.
        /// </summary>
        public void VccPowerDown()
        {
            VccVolts = 0;
        }

        /// <summary>
        /// Drops the VIO rail.
        /// </summary>
        public void VioPowerDown()
        {
            VioVolts = 0;
        }

        /// <summary>
        /// Writes a mailbox word; the callers' flag is not used here.
        /// </summary>
        public virtual void MBWriteMemory(UInt32 value, UInt32 address, bool flag = false)
        {
            Mailbox[address] = value;
        }

        /// <summary>
        /// Reads a mailbox word; an unwritten word reads 0.
        /// </summary>
        public UInt32 MBReadMemory(UInt32 address, bool flag = false)
        {
            return Mailbox.TryGetValue(address, out var value) ? value : 0;
        }
    }

    /// <summary>
    /// The MB3 V03 FPGA design: runs the MicroBlaze byte code's mailbox commands against the chip in the socket.
    /// </summary>
    public class VhdlMB3_V03Api : VhdlMB3Api
    {
        private const UInt32 Status = 0x00, Command = 0x04, Length = 0x08, Address = 0x0C, Data = 0x10;
        private const UInt32 ParamA = 0x18, ParamB = 0x1C, ParamC = 0x20, ParamD = 0x24, ParamE = 0x28, ParamF = 0x2C;
        private const UInt32 ByteCodeStarted = 0x120055AA, Hello = 0xF, HelloAnswer = 0x6700AA55;
        private const UInt32 SwdWrite = 0x01, SwdRead = 0x02, WriteMemSet = 0x07, ReadMemSet = 0x08, CompareMemSet = 0x09;
        private const UInt32 SwdDelay = 0x0E, SwdInit = 0x10, VerifyDma = 0x20, WriteDma = 0x21, ReadDma = 0x22;

        private byte[] _streamed = new byte[0];
        private byte[] _byteCode;

        /// <summary>
        /// The chip in the socket; null for an empty socket.
        /// </summary>
        public SocketChip Socket { get; set; }


        /// <summary>
        /// The level of the MicroBlaze reset control.
        /// </summary>
        public bool MbReset { get; private set; }

        /// <summary>
        /// Sets a MicroBlaze control.
        /// </summary>
        public void MBControl(MBControlE control, bool level)
        {
            MbReset = level;
        }

        /// <summary>
        /// Loads the byte code; once loaded, the MicroBlaze answers the mailbox.
        /// </summary>
        public void LoadByteCode(byte[] byteCode)
        {
            _byteCode = byteCode;
            Mailbox[Status] = ByteCodeStarted;
        }

        /// <summary>
        /// Streams a slice's bytes into the FPGA for the next Write_DMA or Verify_DMA.
        /// </summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            _streamed = data.Take(length).ToArray();
        }

        /// <summary>
        /// Hands over the chip memory that the last Read_DMA command addressed.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            for (UInt32 i = 0; Socket != null && i < length; i++)
            {
                data[i] = Socket.ReadByte(Mailbox[Address] + i);
            }
        }

        /// <summary>
        /// Writes a mailbox word; a command word runs at once and leaves command 0 and status 0 (done) or 1 (failed).
        /// </summary>
        public override void MBWriteMemory(UInt32 value, UInt32 address, bool flag = false)
        {
            base.MBWriteMemory(value, address, flag);
            if (address != Command || _byteCode == null)
            {
                return;
            }
            Mailbox[Status] = value == Hello ? HelloAnswer : RunCommand(value) ? 0u : 1u;
            Mailbox[Command] = 0;
        }

        private bool RunCommand(UInt32 command)
        {
            if (command == SwdInit || command == SwdDelay)
            {
                return true;
            }
            if (Socket == null)
            {
                Mailbox[Data] = 0;
                return false;
            }
            switch (command)
            {
                case SwdRead:
                    Mailbox[Data] = Socket.SwdRead(Mailbox[ParamA]);
                    return true;
                case SwdWrite:
                    Socket.SwdWrite(Mailbox[ParamA], Mailbox[ParamB]);
                    return true;
                case ReadMemSet:
                    Mailbox[Data] = Socket.ReadWord(Mailbox[ParamA]);
                    return true;
                case WriteMemSet:
                    Socket.WriteWord(Mailbox[ParamA], Mailbox[ParamB]);
                    return true;
                case CompareMemSet:
                    Mailbox[Data] = Socket.ReadWord(Mailbox[ParamA]);
                    return ((Mailbox[Data] ^ Mailbox[ParamB]) & Mailbox[ParamC]) == 0;
                case WriteDma:
                    return WriteStreamed();
                case VerifyDma:
                    return VerifyStreamed();
                case ReadDma:
                    return true;
                default:
                    return false;
            }
        }

        private bool WriteStreamed()
        {
            UInt32 length = Mailbox[Length];
            if (_streamed.Length < length)
            {
                return false;
            }
            for (UInt32 i = 0; i < length; i++)
            {
                Socket.WriteByte(Mailbox[Address] + i, _streamed[i]);
            }
            return true;
        }

        private bool VerifyStreamed()
        {
            UInt32 length = Mailbox[Length];
            if (_streamed.Length < length)
            {
                return false;
            }
            for (UInt32 offset = 0; offset < length; offset += 4)
            {
                UInt32 expected = 0, mask = 0;
                for (int b = 0; b < 4 && offset + b < length; b++)
                {
                    expected |= (UInt32)_streamed[offset + b] << (8 * b);
                    mask |= 0xFFu << (8 * b);
                }
                UInt32 actual = Socket.ReadWord(Mailbox[Address] + offset) & mask;
                if (actual != expected)
                {
                    Mailbox[ParamC] = actual;
                    Mailbox[ParamD] = expected;
                    Mailbox[ParamE] = Mailbox[Address] + offset;
                    Mailbox[ParamF] = mask;
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The chip in the socket: its SWD debug port (DP) and access port (AP) registers and a sparse
    /// memory whose unwritten bytes read 0xFF; the host sets its ids, DEVINFO, MSC status and flash.
    /// </summary>
    public class SocketChip
    {
        private const UInt32 DpIdCode = 0x0, DpCtrlStat = 0x4, DpSelect = 0x8, DpRdBuff = 0xC, ApIdr = 0xFC;
        private const UInt32 PowerUpRequests = (1u << 30) | (1u << 28);

        private readonly Dictionary<UInt32, byte> _memory = new Dictionary<UInt32, byte>();
        private readonly Dictionary<UInt32, UInt32> _dp = new Dictionary<UInt32, UInt32>();
        private readonly Dictionary<UInt32, UInt32> _ap = new Dictionary<UInt32, UInt32>();
        private UInt32 _readBuffer;

        /// <summary>
        /// The debug port's IDCODE.
        /// </summary>
        public UInt32 DpId { get; set; }

        /// <summary>
        /// The access port's IDR.
        /// </summary>
        public UInt32 ApId { get; set; }

        /// <summary>
        /// Reads a memory byte.
        /// </summary>
        public byte ReadByte(UInt32 address)
        {
            return _memory.TryGetValue(address, out var value) ? value : (byte)0xFF;
        }

        /// <summary>
        /// Writes a memory byte.
        /// </summary>
        public void WriteByte(UInt32 address, byte value)
        {
            _memory[address] = value;
        }

        /// <summary>
        /// Reads a little-endian memory word.
        /// </summary>
        public UInt32 ReadWord(UInt32 address)
        {
            return (UInt32)(ReadByte(address) | ReadByte(address + 1) << 8 | ReadByte(address + 2) << 16 | ReadByte(address + 3) << 24);
        }

        /// <summary>
        /// Writes a little-endian memory word.
        /// </summary>
        public void WriteWord(UInt32 address, UInt32 value)
        {
            for (UInt32 i = 0; i < 4; i++)
            {
                WriteByte(address + i, (byte)(value >> (int)(8 * i)));
            }
        }

        /// <summary>
        /// Answers an SWD read request. AP reads are posted: they return the previous AP read, and
        /// RDBUFF returns the last one.
        /// </summary>
        public UInt32 SwdRead(UInt32 request)
        {
            UInt32 register = (request >> 1) & 0xC;
            if (IsApRequest(request))
            {
                UInt32 posted = _readBuffer;
                UInt32 apRegister = ApRegister(register);
                // AP reads here give back whatever was last written to that AP register. On an ARM
                // ADIv5 MEM-AP, a read of DRW instead returns the memory word at the address held
                // in TAR.
                _readBuffer = apRegister == ApIdr ? ApId : Register(_ap, apRegister);
                return posted;
            }
            switch (register)
            {
                case DpIdCode:
                    return DpId;
                case DpCtrlStat:
                    UInt32 ctrlStat = Register(_dp, DpCtrlStat);
                    return ctrlStat | ((ctrlStat & PowerUpRequests) << 1);
                case DpRdBuff:
                    return _readBuffer;
                default:
                    return Register(_dp, register);
            }
        }

        /// <summary>
        /// Takes an SWD write request: DP ABORT, CTRL/STAT and SELECT, or an AP register of the selected bank.
        /// </summary>
        public void SwdWrite(UInt32 request, UInt32 value)
        {
            UInt32 register = (request >> 1) & 0xC;
            if (IsApRequest(request))
            {
                // AP writes are only stored here. On an ARM ADIv5 MEM-AP, a write to DRW also
                // writes that value to memory at the address held in TAR.
                _ap[ApRegister(register)] = value;
            }
            else
            {
                // DP writes are only stored. A write to ABORT, which ADIv5 places at DP address 0
                // for writes, clears no sticky flags here. IDCODE reads at that address still
                // return DpId.
                _dp[register] = value;
            }
        }

        private static bool IsApRequest(UInt32 request)
        {
            return (request & 0x2) != 0;
        }

        private UInt32 ApRegister(UInt32 register)
        {
            return (Register(_dp, DpSelect) & 0xF0) | register;
        }

        private static UInt32 Register(Dictionary<UInt32, UInt32> registers, UInt32 address)
        {
            return registers.TryGetValue(address, out var value) ? value : 0;
        }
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
            api.LoadByteCode(microBlaze.GetByteCode());
        }
    }
}
