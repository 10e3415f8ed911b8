/*
 * Drives SWD operations by posting requests to a MicroBlaze mailbox through VhdlMB3_V03Api. Each
 * operation writes its arguments into the parameter, address or length words, then writes a
 * command code into the command word. Synchronous methods then call WaitCommandExecution and read
 * any result from the data word; the bool methods return true when the operation failed or a
 * compare did not match. DMA work is split: a start method only posts the command, and
 * SWD_WaitBlockDma later polls for the outcome. Every method uses the same fixed register offsets,
 * so one operation has to finish before the next is posted.
 */
using AlgoBase;
using AlgoPhy;
using AlgoSwdDesignSiLabEFx32.Properties;
using DataIO.Logger;
using System;
using System.Linq;
namespace AlgoSwdDesignSiLabEFx32
{
    public class AlgoSwdDesignSiuEFx32 : IMicroBlaze
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Command codes written to MB_COMMAND_WORD. Writing the code is what starts the operation,
        /// so every argument must already be stored in its mailbox word.
        /// </summary>
        class MbCommands
        {
            public const UInt32 SWD_WRITE = 0x01;
            public const UInt32 SWD_READ = 0x02;
            public const UInt32 SWD_COMPARE = 0x03;
            public const UInt32 SWD_WRITE_BLK = 0x04;
            public const UInt32 SWD_READ_BLK = 0x05;
            public const UInt32 SWD_COMPARE_BLK = 0x06;
            public const UInt32 SWD_WRITE_MEMSET = 0x07;
            public const UInt32 SWD_READ_MEMSET = 0x08;
            public const UInt32 SWD_COMPARE_MEMSET = 0x09;
            public const UInt32 SWD_WRITE_CORE = 0x0A;
            public const UInt32 SWD_READ_CORE = 0x0B;
            public const UInt32 SWD_COMPARE_CORE = 0x0C;
            public const UInt32 SWD_WRITE_BLK_DBL = 0x0D;
            public const UInt32 SWD_DELAY = 0x0E;
            public const UInt32 SWD_INIT = 0x10; // This changes the physical JTAG pins to SWD pins    
            public const UInt32 SWD_Verify_DMA = 0x20;
            public const UInt32 SWD_Write_DMA = 0x21;
            public const UInt32 SWD_Read_DMA = 0x22;
        }


        /// <summary>
        /// Byte offsets of the mailbox words, passed as the address argument of MBWriteMemory and
        /// MBReadMemory, which take the value first and the offset second.
        /// </summary>
        public class MbRegister
        {
            public const UInt32 MB_STATUS_WORD = 0x00;
            public const UInt32 MB_COMMAND_WORD = 0x04;
            public const UInt32 MB_DATA_LENGTH = 0x08;
            public const UInt32 MB_ADDRESS = 0x0C;
            public const UInt32 MB_DATA = 0x10;
            public const UInt32 MB_PARAM_A = 0x18;
            public const UInt32 MB_PARAM_B = 0x1C;
            public const UInt32 MB_PARAM_C = 0x20;
            public const UInt32 MB_PARAM_D = 0x24;
            public const UInt32 MB_PARAM_E = 0x28;
            public const UInt32 MB_PARAM_F = 0x2C;
            public const UInt32 HS_CODE1 = 0x120055AA;
            public const UInt32 HS_CODE2 = 0x6700AA55;
        }

        private static UInt32 _mbBufferAddress = 0x100;

        /// <summary>
        /// The only instance state. It is set once by the constructor and used by every call.
        /// </summary>
        readonly VhdlMB3_V03Api _api;

        public AlgoSwdDesignSiuEFx32(VhdlMB3_V03Api api)
        {
            _api = api;
        }
        /// <summary>
        /// Returns the byte array embedded as the SdkSwdDesignSiuEfx32 resource, looked up through
        /// the generated Resources class on each call.
        /// </summary>
        public byte[] GetByteCode()
        {
            return Resources.SdkSwdDesignSiuEfx32;
        }
        /// <summary>
        /// Waits in two stages and returns the last value read, where 0 means success. First it
        /// reads the command word up to 100 times without pausing. If that word never reads 0, it
        /// logs and returns the uncleared value, which callers treat as failure. Then it polls the
        /// status word until it reads 0, 1 or 2.
        /// </summary>
        UInt32 WaitCommandExecution()
        {
            UInt32 status = 1;
            for (int i = 0; i < 100; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (status == 0x00)
                {
                    break;
                }
            }
            if (status != 0x00) { Logger.Info($" !!! WaitCommandExecution - MB did not reset the CMD:{status:X} !!! "); return status; }

            for (int i = 0; i < 10000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                // A status of 2 also ends the wait; callers see it as nonzero and report failure.
                if (status == 0 || status == 1 || status == 2)
                {
                    break;
                }
                // The first 101 reads (i = 0 to 100) run without pausing. The remaining 9,899 each
                // sleep 1 ms, so a status that never settles is returned after roughly ten
                // seconds.
                if (i > 100)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            return status;
        }
        /// <summary>
        /// Posts SWD_INIT with no parameters and returns the raw status, so 0 means success.
        /// </summary>
        public uint SwitchJtagToSwd()
        {
            _api.MBWriteMemory(MbCommands.SWD_INIT, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();
        }
        /// <summary>
        /// clocks goes to PARAM_A and usDelay to PARAM_B. Unlike most methods here, this returns
        /// the raw status rather than a bool.
        /// </summary>
        public UInt32 SWD_Delay(UInt32 clocks, UInt32 usDelay)
        {
            _api.MBWriteMemory(clocks, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(usDelay, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_DELAY, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();

        }
        /// <summary>
        /// Returns true on failure. The data word is copied into pReadData32 even when the status
        /// is nonzero, so after a failure it holds whatever the mailbox last left there.
        /// </summary>
        public bool SWD_Read32(UInt32 reqPacket, ref UInt32 pReadData32, bool debug = false)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            if (status != 0x00) { Logger.Info($"SWD_Read32 - Failed :{status:X} - Send CMD:0x{reqPacket:X8}"); }
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);

            if (debug)
            {
                Logger.Info($"SWD_Read32 - Status:{status:X} - Send CMD:0x{reqPacket:X8} - Return Value:{pReadData32:X8} ");
            }
            return status != 0;
        }
        /// <summary>
        /// Posts the same SWD_READ command as SWD_Read32 and compares on the host side. Returns
        /// true when the command fails or the masked values differ. Example: with mask 0x0000FF00,
        /// a read of 0x1234AB56 and an expected 0x0000AB00 both mask to 0x0000AB00, so it returns
        /// false.
        /// </summary>
        public bool SWD_Compare32(UInt32 reqPacket, UInt32 pCompareData32, UInt32 pCompareMask32, bool debug = false)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            if (status != 0x00)
            { Logger.Info($"SWD_Compare32 - Failed :{status:X} - Send CMD:0x{reqPacket:X8}"); return true; }
            var compare = _api.MBReadMemory(MbRegister.MB_DATA);
            if (debug)
            {
                Logger.Info($"SWD_Compare32 - Status:{status:X} - Send CMD:0x{reqPacket:X8} - Return Value:{compare:X8} ");
            }

            return !((compare & pCompareMask32) == (pCompareData32 & pCompareMask32));
        }
        /// <summary>
        /// reqPacket goes to PARAM_A and dataPacket to PARAM_B before the command is posted.
        /// Returns true on failure.
        /// </summary>
        public bool SWD_Write32(UInt32 reqPacket, UInt32 dataPacket)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataPacket, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            if (status != 0x00)
            { Logger.Info($"SWD_Write32 - Failed :{status:X} - Send CMD:0x{reqPacket:X8} - Value:{dataPacket:X8} "); }
            return status != 0;
        }

        /// <summary>
        /// Posts only the address, length and verify command, then returns at once with Fail false.
        /// The real outcome has to be collected with SWD_WaitBlockDma.
        /// </summary>
        public MbApiResponse SWD_StartVerifyBlockDma(UInt32 startAddress, uint length)
        {
            MbApiResponse retVal = new MbApiResponse();
            retVal.Fail = false;
            retVal.ResponseString = "Verify operation in progress";

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);        // data length
            _api.MBWriteMemory(MbCommands.SWD_Verify_DMA, MbRegister.MB_COMMAND_WORD);

            return retVal;
        }
        /// <summary>
        /// Like SWD_StartVerifyBlockDma, but it also passes cswValue in PARAM_A and delayValue in
        /// PARAM_B. It does not wait either.
        /// </summary>
        public MbApiResponse SWD_StartWriteBlockDma(UInt32 startAddress, uint length, uint cswValue, uint delayValue)
        {
            MbApiResponse retVal = new MbApiResponse();
            retVal.Fail = false;
            retVal.ResponseString = "Write operation in progress";

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);      // address
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);        // data length
            _api.MBWriteMemory(cswValue, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(delayValue, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(MbCommands.SWD_Write_DMA, MbRegister.MB_COMMAND_WORD);

            return retVal;
        }
        /// <summary>
        /// Polls the status word up to 1000 times with a 10 ms sleep, so it gives up after about
        /// ten seconds. Status 0 passes. Status 1 fails with the actual, expected, address and mask
        /// values read from PARAM_C through PARAM_F.
        /// </summary>
        public MbApiResponse SWD_WaitBlockDma(UInt32 startAddress, uint length)
        {
            uint status = 0;
            MbApiResponse retVal = new MbApiResponse() { Fail = true, ResponseString = "DMA Operation in Progress" };
            for (int i = 0; i < 1000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0) { retVal.ResponseString = "pass"; retVal.Fail = false; break; }
                if (status == 1)
                {
                    uint actual = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    uint expected = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    uint mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);
                    retVal.ResponseString =
                        $"DMA Operation Fail - Expected:0x{expected:X8}, Actual:0x{actual:X8}, Address:0x{address:X8}, Mask:0x{mask:X8}";
                    retVal.Fail = true;
                    break;
                }

                System.Threading.Thread.Sleep(10);
            }

            // After the loop, a status other than 0 or 1 means a timeout. The same four diagnostic
            // words are read to report their last contents.
            if (status > 1)
            {
                uint actual = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                uint expected = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                uint mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);
                retVal.ResponseString =
                    $"Verify TimeOut Fail - Expected:0x{expected:X8}, Actual:0x{actual:X8}, Address:0x{address:X8}, Mask:0x{mask:X}";
                retVal.Fail = true;
            }

            return retVal;
        }
        /// <summary>
        /// Synchronous block read. It posts the address, length and SWD_Read_DMA command, starts
        /// the host-side transfer into data, and then polls for the status.
        /// </summary>
        public MbApiResponse SWD_ReadBlockDma(UInt32 startAddress, int length, byte[] data)
        {
            uint status = 0;
            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} ", startAddress, length);
            MbApiResponse retVal = new MbApiResponse() { Fail = false, ResponseString = "Read operation in progress" };

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);      // address
            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH);        // data length
            _api.MBWriteMemory(MbCommands.SWD_Read_DMA, MbRegister.MB_COMMAND_WORD);

            // The transfer into data starts only after the command word is written, so the mailbox
            // already holds the address and length for this read.
            _api.StartReadDmaTransfer(data, length);

            // Makes up to 2000 polls with 1 ms sleeps, logging each one. 0 passes, 1 fails, and
            // any other value keeps waiting.
            for (int i = 0; i < 2000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                Logger.Info("SWD_ReadBlockDma - Status Value: {0:X} ", status);

                if (status == 0) { retVal.ResponseString = "pass"; retVal.Fail = false; break; }
                if (status == 1) { retVal.ResponseString = "Read Fail"; retVal.Fail = true; break; }

                System.Threading.Thread.Sleep(1);
            }

            // A status above 1 after the loop is a timeout, reported together with the last value
            // read.
            if (status > 1)
            {
                retVal.ResponseString = $"Read TimeOut Fail - Value:0x{status:X}";
                retVal.Fail = true;
            }
            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} - Return from  ", startAddress, length);
            return retVal;
        }
        /// <summary>
        /// The address goes to PARAM_A and the word comes back in MB_DATA, which is read even on
        /// failure. str only appears in the debug log line. Returns true on failure.
        /// </summary>
        public bool SWD_ReadMemSet(ref UInt32 pReadData32, UInt32 address, string str = "", bool debugLog = false)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);

            _api.MBWriteMemory(MbCommands.SWD_READ_MEMSET, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            if (status != 0x00)
            { Logger.Info("SWD_ReadMemSet - Failed :{0:X} - Address:0x{1:X8} ", status, address); }
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);

            if (debugLog)
            {
                Logger.Info(" Status:{0:X} - Read MemSet - Address:0x{1:X8} - Return Value:{2:X8} - {3} ", status, address, pReadData32, str);
            }
            return status != 0;
        }
        /// <summary>
        /// address goes to PARAM_A and data to PARAM_B. Returns true on failure.
        /// </summary>
        public bool SWD_WriteMemSet(UInt32 address, UInt32 data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(MbCommands.SWD_WRITE_MEMSET, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            if (status != 0x00)
            { Logger.Info("SWD_WriteMemSet - Failed :{0:X} - Address:0x{1:X8} - Data: {2:X8} ", status, address, data); }
            return status != 0;
        }

        /// <summary>
        /// Sends address, expected, mask and maxRetries (default 0) in PARAM_A through PARAM_D.
        /// Returns true when the command fails or the masked values differ; for example, expected
        /// 0x00000010 with mask 0x000000F0 matches a returned 0xABCD0012.
        /// </summary>
        public bool SWD_CompareMemSet(UInt32 address, UInt32 expected, UInt32 mask, UInt32 maxRetries = 0x00)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_D);

            _api.MBWriteMemory(MbCommands.SWD_COMPARE_MEMSET, MbRegister.MB_COMMAND_WORD);

            var status = WaitCommandExecution();
            // Read before the status check, so the failure log can include the value the mailbox
            // returned.
            var compare = _api.MBReadMemory(MbRegister.MB_DATA);

            if (status != 0x00) 
            { 
                Logger.Info(" Status:{0:X} - Compare MemSet - FAILED - Return Value:{1:X8} - Expected:0x{2:X8} - Mask:0x{3:X8}", status, compare, expected, mask);
                return true;
            }
           
            return !((expected & mask) == (compare & mask));
        }
    }
}
