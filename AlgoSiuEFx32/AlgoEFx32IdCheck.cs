using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using MbRegister = AlgoSwdDesignSiLabEFx32.AlgoSwdDesignSiuEFx32.MbRegister;

namespace AlgoSiuEFx32
{
    /// <summary>
    /// Check device Id step
    /// </summary>
    [Serializable]
    public class AlgoEFx32IdCheck : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Masks out bits 31:30 and 23:22 of DEVINFO_PART before comparing. A chip reading
        /// 0xC21608B0 still matches an expected 0x021608B0, because 0xC21608B0 &amp; 0x3F3FFFFF =
        /// 0x021608B0.
        /// </summary>
        protected static readonly uint DI_PART_MASK = 0x3F3FFFFF;
        /// <summary>
        /// Only the low 16 bits of DEVINFO_MSIZE are compared. An expected 512 (0x200) matches a
        /// chip reading 0x00040200.
        /// </summary>
        protected static readonly uint DI_FLASH_SIZE_MASK = 0xFFFF;

        private readonly VhdlMB3_V03Api _api;
        private SwdSiuEfx32Parameters _params;
        private AlgoEFx32Data _swdSiuEFx32Data;


        /// <summary>
        /// The parameters and data object are shared with the other operations built from the same
        /// parameter set, so any change made to them here is seen by those operations too.
        /// </summary>
        public AlgoEFx32IdCheck(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameter, AlgoEFx32Data swdSiuEFx32Data)
        {
            _api = api;
            _params = parameter;
            _swdSiuEFx32Data = swdSiuEFx32Data;
        }

        public void Run()
        {
            _swdSiuEFx32Data.setAP(0);
            uint rdata = 0;

            // The byte code must be loaded before the handshake, because the handshake polls
            // status words that only the running code sets.
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesignSiuEFx32, _api);

            // Mcu is reset so RAM needs to be re-initialized
            HandshakeWithMbCodeAtStartup();

            //power down
            _api.MBWriteMemory(0x00000000, MbRegister.MB_COMMAND_WORD, false);
            //read it back to make sure the operation sent to MB completes
            _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);

            //OK, give it some time to settle
            Thread.Sleep(10);

            //loop SWD connect like documentation and all other reference code to try to connect SWD
            for (byte i = 0; i <= 5; i++)
            {
                // The loop runs with i = 0 to 5, which gives up to six attempts. ConnectSwd
                // returning false is what ends the loop.
                if (!_swdSiuEFx32Data.ConnectSwd())
                    //we are connected drop out of loop and proceed with required Id check,
                    break;
                // Reached only when every attempt failed, so the last failure throws instead of
                // falling out of the loop unconnected.
                if (i == 5)
                {
                    // not connected.. attempted 5 times and due to different ClockTime / Voltage configurations sometimes
                    // a connect may fail
                    throw new ViperException(ErrorCodes.SwdError, " Error in ConnectSwd() ");
                }
            }

            // The abort register is set up once the link is up and before the first AP access
            // below.
            _swdSiuEFx32Data.SetupAbortRegister();

            //First access to MEM-AP after power-up will fail
            // per presentation at FaceToFace, 29-Nov-2019.
            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x0);
            // This SELECT/CSW pair takes the failing first MEM-AP access. It sets 32-bit transfers
            // on AP bank 0.
            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            //check our connected part is the one we think it should be
            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x000000F0);
            // SELECT bits 7:4 pick the AP register bank. 0xF0 selects bank 0xF, which holds IDR.
            _params.AlgoSwdDesignSiuEFx32.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref rdata);
            // AP reads are posted, so the IDR read above returns stale data. RDBUFF returns the
            // IDR value without starting another AP access.
            _params.AlgoSwdDesignSiuEFx32.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref rdata);

            // The AP ID is compared over all 32 bits, unlike the masked DEVINFO checks below.
            if (rdata != _params.AP_ID)
            {
                Logger.Error($" - Error! Unexpected IDR... = {_params.AP_ID:X8}");
                // IDR Error! Expected 0x%08X - From chip: 0x%08X
                throw new ViperException(ErrorCodes.TagMismatchError,
                    $"- IDR Error! Expected 0x{_params.AP_ID:X8} - From chip: 0x{rdata:X8}");
            }

            // Bank 0 must be selected again, or the memory reads below would address the IDR bank.
            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x0);
            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // Let's setup the NVIC and find out whether we have a CortexM33, M3, M0+
            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref rdata,
                _params.NvicBaseAddress + SwdAddressOffset.CPUID_ADDR_OFFSET, "CPU_ID");

            //read device info
            uint devInfoPart = 0;
            // The part and size words get their own variables because rdata is overwritten by
            // every later read. They are checked only after the unique IDs have been stored.
            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref devInfoPart, _params.DiBaseAddress + 0x004, "DEVINFO_PART");

            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref rdata, _params.DiBaseAddress + 0x008, "DEVINFO_MEM");

            //DEVINFO_MSIZE reported in Memory Bytes
            uint devInfoFlashSize = 0;
            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref devInfoFlashSize, _params.DiBaseAddress + 0x00C, "DEVINFO_MSIZE");

            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref rdata, _params.DiBaseAddress + 0x010, "DEVINFO_PKGINFO");

            //Capture the unique id registers.  They are saved in the xml data file.
            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(
                ref rdata, _params.DiBaseAddress + 0x040, "DEV_UNIQUE_IDR 1");
            // Each unique ID word must be copied out before the next read reuses rdata.
            _swdSiuEFx32Data.Ref.UniqueOne = rdata;

            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(
                ref rdata, _params.DiBaseAddress + 0x044, "DEV_UNIQUE_IDR 2");
            _swdSiuEFx32Data.Ref.UniqueTwo = rdata;

            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(
                ref rdata, _params.DiBaseAddress + 0x048, "DEV_UNIQUE_IDR 3");
            _swdSiuEFx32Data.Ref.UniqueThree = rdata;
            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(
                ref rdata, _params.DiBaseAddress + 0x04C, "DEV_UNIQUE_IDR 4");
            _swdSiuEFx32Data.Ref.UniqueFour = rdata;

            //register flushes

            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR,
                _params.ApSelectInitVal | 0x0); // for ap read or write
            // Bank 0 and 32-bit CSW are restored before the mismatch checks, so the link is left
            // in this state whether or not they throw.
            _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // The part and flash-size checks come after the unique-ID capture, so those values are
            // stored even when the part does not match.
            if ((_params.DeviceInfoPart & DI_PART_MASK) != (devInfoPart & DI_PART_MASK))
            {
                throw new ViperException(ErrorCodes.TagMismatchError,
                    $"- DI PART Error! Expected 0x{_params.DeviceInfoPart:X8} - From chip: 0x{devInfoPart:X8}");
            }

           // Example: the expected 0x200 and a chip value of 0x00010200 both give 0x0200 after
           // masking, so the check passes.
           if ((_params.DeviceInfoFlashSize & DI_FLASH_SIZE_MASK) != (devInfoFlashSize & DI_FLASH_SIZE_MASK))
            {
                throw new ViperException(ErrorCodes.TagMismatchError,
                    $"- DI FLASH SIZE Error! Expected 0x{_params.DeviceInfoFlashSize:X8} - From chip: 0x{devInfoFlashSize:X8}");
            }
        }

        /// <summary>
        /// Two-stage handshake. The code first waits for HS_CODE1, then writes 0xF to the command
        /// word and waits for HS_CODE2. Each wait throws if its code does not appear.
        /// </summary>
        private void HandshakeWithMbCodeAtStartup()
        {
            //verify that the stage1 test code is running
            var readBackData = _api.MBReadMemory(MbRegister.MB_DATA, false); //MB magic
            // The MB_DATA value read above is overwritten on the first pass, so only the status
            // word decides. There are at most 10 back-to-back reads, with no delay between them.
            for (var idx = 0; idx < 10; idx++)
            {
                readBackData = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (readBackData == MbRegister.HS_CODE1)
                {
                    break;
                }
            }

            // Tested again after the loop to tell a break on HS_CODE1 apart from running out of
            // reads.
            if (readBackData != MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.UnexpectedError, " MB - ByteCode did not start up. ");
            }

            //then say hello to it
            _api.MBWriteMemory(0xF, MbRegister.MB_COMMAND_WORD, false);

            //then see it back with a hello message
            for (var idx = 0; idx < 10; idx++)
            {
                // Same bounded poll of 10 reads, now waiting for HS_CODE2.
                readBackData = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (readBackData == MbRegister.HS_CODE2)
                {
                    break;
                }
            }

            if (readBackData != MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.UnexpectedError, " MB - ByteCode did not react to first initial handshake. ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;


        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "ID Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }
    }
}
