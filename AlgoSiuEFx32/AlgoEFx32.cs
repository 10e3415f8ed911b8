using System;
using System.Collections.Generic;
using AlgoPhy;
using AlgoSwd;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using AlgoSwdDesignSiLabEFx32;
using System.Collections.ObjectModel;

namespace AlgoSiuEFx32
{
    /// <summary>
    /// Wafer Specific Algorithm.
    /// </summary>
    public class AlgoEFx32 : AlgoSwd.AlgoSwd
    {
        /// <summary>
        /// Instantiates the exported parameter set.
        /// </summary>
        public AlgoEFx32()
        {
            // For the algo properties
            Name = "EFx32xxx support";
            DriverFeature = "EFx32xxx support";
            Keywords = "EFx32xxx Algo";
            Manufacturer = ManufacturerList.SiLab;
            IoVoltageLevels = 0;
            AlgoTypeVersion = 0x1;  // for v7 driver 
            Version = 0x1;
            AlgoFlavor = 0;
            DeviceId = 0x5929;
            MemorySize = "512kByte";
            DeviceMenuName = "ERF32BG22C224F512-M32";
            PartNamesString = "ERF32BG22C224F512-M32";
            DevicePackage = "QFN32";
            AdapterListString = "120126,320126";
            PageSize = 1024;
            // 512 pages of 1024 bytes give 524288 bytes, matching MemorySize "512kByte" and
            // DeviceInfoFlashSize 512.
            NumUserPages = 512;

            // For the pattern parameters below
            DeviceInfoPart = 0x218E7B0;
            DeviceInfoFlashSize = 512;

            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor,
            // since it reads all four.
            base.DriverId = CalculateDriverId(base.DeviceId, base.Version, base.AlgoTypeVersion, base.AlgoFlavor);

            ChipId = new byte[] { 0x00 };

            // EX10 is the pin ConnectSwd drives low and then high as the reset line.
            PinResourceFilter = new String[] { "EX2", "EX3", "EX5", "EX6", "EX9", "EX10", "EX11", "EX12", "EX13", "EX14", "EX17" };
        }


        /// <summary>
        /// A reference to the algo port
        /// </summary>
        public AlgoEFx32Data AlgoSiuEFx32Data
        {
            get;
            set;
        }

        /// <summary>
        /// All mutable data values in a marshable item
        /// </summary>
        public SwdSiuEfx32Parameters SiuEFx32Parameters
        {
            get;
            set;
        }

        [MemoryRegion("ARM Cortex M33")]
        public AlgoEFx32Flash McuFlash
        {
            get;
            set;

        }

        [MemoryRegion("ARM Cortex M33")]
        public AlgoEFx32Flash UserDataFlash
        {
            get;
            set;

        }

        #region Pattern Parameters

        [Configurable("DEVICEINFO_PART", Pattern.ConRead, "Flash Info Register offset 0x0004 - Mask: 0x3F3FFFF",
            ConfigurationPresentation.Hex4)]
        public UInt32 DeviceInfoPart
        {
            get;
            set;
        }

        [Configurable("DEVICEINFO_MSIZE_FLASH", Pattern.ConRead, "Flash Info Register offset 0x000C - Mask: 0x0000FFFF",
            ConfigurationPresentation.Hex4)]
        public UInt32 DeviceInfoFlashSize
        {
            get;
            set;
        }

        public UInt32 UniqueOne
        {
            get;
            set;
        }

        public UInt32 UniqueTwo
        {
            get;
            set;
        }

        public UInt32 UniqueThree
        {
            get;
            set;
        }

        public UInt32 UniqueFour
        {
            get;
            set;
        }

        #endregion


        /// <summary>
        /// Initialize Algo
        /// </summary>
        public override void Init()
        {
            Logger.Info("   DUT{0}  ****   AlgoEFx32: Init Algo  ****  ");
        }
    }

    /// <summary>
    /// Contains all the data required for algo to talk to EFx32
    /// </summary>
    public class AlgoEFx32Data
    {
        #region Constants

        public static uint CLKEN1_SET_ADDR
        {
            get { return 0x400E5018; }
        }

        public static uint CLKEN1_SET_MSC
        {
            get { return 0x20000; }
        }

        #endregion

        /// <summary>
        /// Set only by the constructor that takes an AlgoEFx32.
        /// </summary>
        public AlgoEFx32 Ref;

        private VhdlMB3_V03Api _api;

        private SwdSiuEfx32Parameters _params;

        protected static readonly DataIO.Logger.DAIOLogger Logger =
            DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Leaves Ref, _api and _params null; Init supplies the last two.
        /// </summary>
        public AlgoEFx32Data()
        {
        }


        /// <summary>
        /// Instantiates the data with an algo level reference
        /// </summary>
        /// <param name="classRef">Algo reference</param>
        public AlgoEFx32Data(AlgoEFx32 classRef)
        {
            Ref = classRef;
        }

        /// <summary>
        /// must be called by all operations before anything else is done to initialize link to api and parameter class
        /// </summary>
        /// <param name="api">The AlgoApi</param>
        /// <param name="parameter">The SwdSiuEFx32Parameters</param>
        public void Init(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameter)
        {
            // Must run before ConnectSwd, setAP or SetupAbortRegister, since each of them
            // dereferences _params, which stays null until it is set here.
            _api = api;
            _params = parameter;
        }


        #region


        public bool ConnectSwd()
        {
            // True means failure throughout this method. The ID and power checks return true at
            // once. Later SWD calls only OR their failure flags into this value, so one failed
            // step does not stop the ones after it.
            bool error = false;

            // Invert the reset pin to trigger the chip.
            _api.SetPin("EX10", false);   //pull down reset
            _params.AlgoSwdDesignSiuEFx32.SWD_Delay(0, 1000);    //hold the down state for 100us
            _api.SetPin("EX10", true);  //pull it high
            // StartUpDelay defaults to 0 in SwdSiuEfx32Parameters, so without a configured value
            // the switch to SWD follows the reset release directly.
            _params.AlgoSwdDesignSiuEFx32.SWD_Delay(0, _params.StartUpDelay);   // give time to complete the start up process 

            // The switch to SWD comes after the reset pulse and before the first SWD read, since
            // the IDCODE read depends on it.
            _params.AlgoSwdDesignSiuEFx32.SwitchJtagToSwd();

            // check version
            uint version = 0;

            // internal word
            _params.AlgoSwdDesignSiuEFx32.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref version);   // DP_ID should have been read out
            // version is reused as the target of the IDCODE, AP IDR, RDBUFF and CTRL/STAT reads.
            // Only the value compared right after each read matters.
            if (version != _params.DP_ID)
            {
                Logger.Error(string.Format(" SWD init error: Expected CorteX DPID = {0:X8}, from chip: {1:X8}",
                    _params.DP_ID, version));
                return true;
            }

            // clear some errors
            error |= SetupAbortRegister();

            // enable power
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_CDBGPWRUPREQ);


            // check on power
            if (_params.AlgoSwdDesignSiuEFx32.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK2,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK))
            {
                Logger.Error(string.Format(" SWD init error: Expected 0x{0:X8} ",
                    SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK2));
                return true;
            }

            // select AP register, AP bank
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR,
                _params.ApSelectInitVal | 0xF0);

            // read Ap register
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref version);

            // need to read buffer to get the internal data
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref version);

            if (version != _params.AP_ID)
            {
                Logger.Error(string.Format(" SWD init error: Expected CorteX APID = {0:X8}", _params.AP_ID));
                return true;
            }


            // select AP register, AP bank, DRW
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal);

            // select ctrl/status register
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // setAP replaces ApSelectInitVal, so the SELECT and CSW writes are repeated below to
            // apply 32-bit transfers to AP 0. The pair above went to whichever AP ApSelectInitVal
            // held before.
            setAP(0);  // used to access RAM/ROM 
            
            
            // select AP register, AP bank, DRW
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal);

            // select ctrl/status register
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);


            // stop on vector catch, software halt, UNKNOWN, DebugEn
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(
                _params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET,
                SwdRegisterBits.DHCSR_C_DEBUGEN | SwdRegisterBits.DHCSR_C_HALT);

            // setup for vector catch on reset.
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(
                _params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET,
                SwdRegisterBits.DEMCR_VC_CORERESET);


            // start the reset
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(
                _params.NvicBaseAddress + SwdAddressOffset.AIRCR_ADDR_OFFSET, SwdRegisterBits.AIRCR_SYSRESETREQ);

            // wait for reset to complete
            _params.AlgoSwdDesignSiuEFx32.SWD_Delay(0, 100000);

            // This write follows the reset request and its delay, so the system reset does not
            // come after it. Later accesses at MscBaseAddress come after this write.
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(CLKEN1_SET_ADDR, CLKEN1_SET_MSC);

            // need to nudge the reset vector, bit processing procedure
            _params.AlgoSwdDesignSiuEFx32.SWD_Read32(SwdCommand.SWD_DP_CTRLSTAT_RD, ref version);
            uint dhcsr = 0;

            // Only the failure flag of this DHCSR read reaches the caller; the value in dhcsr is
            // not examined afterwards.
            error |= _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref dhcsr,
                _params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, "HALT BIT");


            return error;
        }


        /// <summary>
        /// This overwrites the whole SELECT value, putting APSEL in bits 31:24 and clearing the
        /// bank bits; for example, ap = 1 gives 0x01000000. Nothing reaches the device until the
        /// next SELECT write.
        /// </summary>
        public void setAP(uint ap)
        {
            // select AP register, AP bank, DRW
            _params.ApSelectInitVal = (ap << 24);
        }

        /// <summary>
        /// Returns true when the ABORT write fails, matching the error convention of ConnectSwd.
        /// </summary>
        public bool SetupAbortRegister()
        {
            return _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_DP_ABORT_WR,
                SwdRegisterBits.SWD_DP_ABORT_STKCMPCLR | SwdRegisterBits.SWD_DP_ABORT_STKERRCLR |
                SwdRegisterBits.SWD_DP_ABORT_WDERRCLR | SwdRegisterBits.SWD_DP_ABORT_ORUNERRCLR);

        }

        /// <summary>
        /// Convert an array of bytes to a string
        /// </summary>
        /// <param name="buffer">byte array</param>
        /// <returns>string</returns>
        public string ConvertByteToString(byte[] buffer)
        {
            // Each byte becomes a space and two hex digits; for example, {0x0A, 0xFF} gives " 0A
            // FF". An empty array gives "", and a null one throws.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in buffer)
            {
                sb.Append(String.Format(" {0:X2}", b));
            }


            return sb.ToString();
        }

        /// <summary>
        /// Get the low byte of a long int
        /// </summary>
        /// <param name="value">the value</param>
        /// <returns>a byte value of the low byte</returns>
        public byte LowByte(long value)
        {
            // For example, 0x1234 gives 0x34.
            return (byte)(value & 0xFF);
        }


        /// <summary>
        /// Get the second byte of a long int
        /// </summary>
        /// <param name="value">the value</param>
        /// <returns>a byte value of the second low byte</returns>
        public byte SecondByte(long value)
        {
            // For example, 0x1234 gives 0x12; bits above 15 are dropped.
            return (byte)((value >> 8) & 0xFF);
        }


        /// <summary>
        /// formatting Unique ID as a string
        /// </summary>
        /// <param name="one"></param>
        /// <returns></returns>
        public string FormatUniqueId(uint one)
        {
            // Takes only the low three bytes, least significant first: 0x00AABBCC gives " CC BB
            // AA" and the top byte is dropped.
            byte[] byte_id = new byte[3];

            for (int i = 0; i < 3; i++)
            {
                byte_id[i] = (byte)((one >> i * 8) & 0xFF);

            }

            return ConvertByteToString(byte_id);
        }


        /// <summary>
        /// formatting Unique ID as a string
        /// </summary>
        /// <param name="one"></param>
        /// <param name="two"></param>
        /// <returns></returns>
        public string FormatEui48(uint one, uint two)
        {
            // Takes four bytes of one, then the low two bytes of two, each least significant
            // first. For example, one = 0x44332211 and two = 0x6655 give " 11 22 33 44 55 66".
            byte[] byte_id = new byte[6];

            for (int i = 0; i < 4; i++)
            {
                byte_id[i] = (byte)((one >> i * 8) & 0xFF);

                if (i < 2)
                {
                    byte_id[i + 4] = (byte)((two >> i * 8) & 0xFF);

                }
            }

            return ConvertByteToString(byte_id);
        }


        /// <summary>
        /// formatting Unique ID as a string
        /// </summary>
        /// <param name="one"></param>
        /// <param name="two"></param>
        /// <returns></returns>
        public string FormatEui64(uint one, uint two)
        {
            // For example, one = 0x44332211 and two = 0x88776655 give " 11 22 33 44 55 66 77 88".
            byte[] byte_id = new byte[8];

            for (int i = 0; i < 4; i++)
            {
                byte_id[i] = (byte)((one >> i * 8) & 0xFF);
                byte_id[i + 4] = (byte)((two >> i * 8) & 0xFF);

            }

            return ConvertByteToString(byte_id);
        }


        /// <summary>
        /// dump data to log file
        /// </summary>
        /// <param name="startText">initial text</param>
        /// <param name="buffer">buffer of bytes</param>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(startText);

            // A null buffer logs startText alone. Here each byte gets a trailing space, not the
            // leading one used by ConvertByteToString.
            if (buffer != null)
            {
                foreach (byte b in buffer)
                {
                    sb.Append(String.Format("{0:X2} ", b));
                }
            }

            Logger.Info(sb.ToString());
        }


        #endregion

    }

    /// <summary>
    /// Erase the EFx32
    /// </summary>
    [Serializable]
    public class AlgoEFx32Erase : IRun
    {
        /// <summary>
        /// The parameter class instance
        /// </summary>
        private readonly VhdlMB3_V03Api _api;
        private SwdSiuEfx32Parameters _params;

        private AlgoEFx32Data _swdSiuEFx32Data;


        protected static readonly DataIO.Logger.DAIOLogger Logger =
            DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="api">passed in AlgoAPI</param>
        /// <param name="parameter">the parameter class instance</param>
        public AlgoEFx32Erase(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameter, AlgoEFx32Data swdSiuEFx32Data)
        {
            _api = api;
            _params = parameter;
            _swdSiuEFx32Data = swdSiuEFx32Data;
        }


        /// <summary>
        /// Execute erase main flash
        /// </summary>
        public void Run()
        {
            uint mscStatus = 0;

            bool err;

            AlgoSwdDesignSiuEFx32 design = _params.AlgoSwdDesignSiuEFx32;

            // Both erase passes follow one pattern: set +0x0C, write +0x14, write the command to
            // +0x10, wait, read the status at +0x1C, then clear +0x0C. The main flash pass writes
            // 0 to +0x14 and 0x100 as the command.
            err = design.SWD_WriteMemSet(_params.MscBaseAddress + 0x0C, 0x01);
            err |= design.SWD_WriteMemSet(_params.MscBaseAddress + 0x14, 0x00000000);
            err |= design.SWD_WriteMemSet(_params.MscBaseAddress + 0x10, 0x100);
            // This is a fixed wait followed by one status read, with no polling. An erase still
            // running after it fails the status check.
            _params.AlgoSwdDesignSiuEFx32.SWD_Delay(0, 100000); // delay for erase

            _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref mscStatus, _params.MscBaseAddress + 0x1C, "MSC_STATUS");
            // +0x0C is cleared before the status check, so it is reset even when the check throws.
            _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(_params.MscBaseAddress + 0x0C, 0x00);

            // Only the bits in MscEraseStatusBitMask are compared. If the mask and value are both
            // left at 0, this check never fails.
            if ((mscStatus & _params.MscEraseStatusBitMask) != _params.MscEraseStatusValue)
                throw new ViperExceptions.ViperException(ErrorCodes.ChipEraseFailed,
                    string.Format("Failed to erase Main Flash - MSC Status 0x{0:X8} ", mscStatus));

            // Defaults to true in the parameter constructor, so the user region is erased unless
            // this is turned off. A failed main erase throws first and skips this pass.
            if (_params.RegionEnableUserData)
            {
                // The value read into mscStatus here is overwritten by the status read after the
                // erase.
                _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref mscStatus,
                    _params.MscBaseAddress + 0x0C, "Lock Register", true);
                _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(_params.MscBaseAddress + 0x0C,
                    0x001);

                // Erase User Region
                err = design.SWD_WriteMemSet(_params.MscBaseAddress + 0x40, 0x00000000);
                err |= design.SWD_WriteMemSet(_params.MscBaseAddress + 0x14, 0x0FE00000);
                err |= design.SWD_WriteMemSet(_params.MscBaseAddress + 0x10, 0x02);
                _params.AlgoSwdDesignSiuEFx32.SWD_Delay(0, 100000); // delay for erase

                _params.AlgoSwdDesignSiuEFx32.SWD_ReadMemSet(ref mscStatus,
                    _params.MscBaseAddress + 0x1C, "MSC_STATUS");
                _params.AlgoSwdDesignSiuEFx32.SWD_WriteMemSet(_params.MscBaseAddress + 0x0C,
                    0x00);

                if ((mscStatus & _params.MscEraseStatusBitMask) != _params.MscEraseStatusValue)
                    throw new ViperExceptions.ViperException(ErrorCodes.ChipEraseFailed,
                        string.Format("Failed to erase User Flash - MSC Status 0x{0:X8} ", mscStatus));
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Returns false, unlike the flash region operations, which all return true.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Chip Erase"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        /// <summary>
        /// Put operation not valid for IOperation-type parameter.  Use Run.
        /// </summary>
        /// <param name="dat">ignored</param>
        /// <returns>null</returns>
        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }
    }

    /// <summary>
    /// Memory Region to handle the nitty gritty of VHDL_MB3_V03 MCU flash operations.
    /// </summary>
    public class AlgoEFx32Flash : MemoryRegionV4
    {
        /// <summary>
        /// Constructor intializes the range and all setting
        /// </summary>
        /// <param name="name">Name used by UI</param>
        /// <param name="memoryMapOffset">Base address of Region</param>
        /// <param name="pageCount">Number of Pages</param>
        /// <param name="pageSize">Page Size</param>
        /// <param name="regionFeature">Miscellaneous settings used by UI to determine how display the Region</param>
        /// <param name="api"></param>
        public AlgoEFx32Flash(string name, long memoryMapOffset, long pageCount, long pageSize, IDictionary<string, string> regionFeature,
            VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameters)
            : base(name, (pageCount * pageSize), 1, 0, 0xFF, pageSize, false, memoryMapOffset, regionFeature)
        {
            // The region size is pageCount * pageSize, for example 512 * 1024 = 524288 bytes. Of
            // the four operations, only Read is given memoryMapOffset.
            base.Operations.Add(
                new AlgoTms320WriteFlashMemory(api, parameters, pageSize)
                );

            base.Operations.Add(new AlgoTms320ReadFlashMemory(api, parameters, pageSize, memoryMapOffset)
                );

            base.Operations.Add(new AlgoTms320VerifyFlashMemory(api, parameters, pageSize)
                );

            base.BlankCheckOperation.Add(new AlgoTms320BlankCheckFlashMemory(api, parameters, pageSize)
                );

        }

        #region Program

        [Serializable]
        public class AlgoTms320WriteFlashMemory : IConsumeDataV3
        {
            private SwdSiuEfx32Parameters _params;
            private VhdlMB3_V03Api _api;
            private long _pageSize;

            /// <summary>
            /// Instantiate with some context.
            /// </summary>
            /// <param name="parameters">MCU Parameters</param>
            /// <param name="api">Algo api</param>
            /// <param name="pageSize">The sliceSize to help class</param>
            public AlgoTms320WriteFlashMemory(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameters, long pageSize)
            {
                _params = parameters;
                _api = api;
                _pageSize = pageSize;

            }


            #region IProduceDataV3 Members

            /// <summary>
            /// Get the slice size of the operation
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
            }

            /// <summary>
            /// Begin writing a slice - should read or write to whatever we are readin
            /// </summary>
            /// <param name="slice">The slice representing the data bytes and size</param>
            public void BeginWrite(IMultiSlice slice)
            {
                // The address comes from the slice index alone; for example, SliceOffset 3 with
                // 1024-byte pages gives 0xC00. EndWrite must derive the same address and length to
                // wait on this transfer.
                uint address = (uint)(slice.SliceOffset * SliceSize);
                uint count = (uint)slice.Length;

                MbApiResponse response = _params.AlgoSwdDesignSiuEFx32.SWD_StartWriteBlockDma(
                    address, count, _params.ApCswInitValue, _params.ProgDelay);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DownloadError, response.ResponseString);
                }

            }

            public void EndWrite(IMultiSlice slice)
            {
                // Recomputes the address and length from BeginWrite; the two must stay in step.
                MbApiResponse response = _params.AlgoSwdDesignSiuEFx32.SWD_WaitBlockDma(
                    (uint)(slice.SliceOffset * SliceSize), (uint)slice.Length);

                if (response.Fail)
                {
                    // A failure here raises FlashError, while verify raises DownloadError for both
                    // of its steps.
                    throw new ViperExceptions.ViperException(ErrorCodes.FlashError, response.ResponseString);
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Sets 32-bit transfers without auto-increment, whereas verify and read also set
                // SWD_AP_CSW_ADDRINC.
                _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                    _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            }


            public void EndRange(Int32[] rangeCrc)
            {
            }

            #endregion


            #region Inherited from IProduceData

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            private bool _enabled = true;

            protected static readonly DataIO.Logger.DAIOLogger Logger =
                DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

            public bool Optional
            {
                get { return true; }
            }


            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }


            public string Name
            {
                get { return "Program"; }
            }

            public bool ModifiesDevice
            {
                get { return true; }
            }


            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg) { return null; }

            public string Put(string cmd) { return null; }


            #endregion

        }

        [Serializable]
        public class AlgoTms320VerifyFlashMemory : IConsumeDataV3
        {
            private SwdSiuEfx32Parameters _params;
            private VhdlMB3_V03Api _api;
            private long _pageSize;

            /// <summary>
            /// Instantiate with some context.
            /// </summary>
            /// <param name="parameters">MCU Parameters</param>
            /// <param name="api">Algo api</param>
            /// <param name="pageSize">The sliceSize to help class</param>
            public AlgoTms320VerifyFlashMemory(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameters, long pageSize)
            {
                _params = parameters;
                _api = api;
                _pageSize = pageSize;

            }

            #region IProduceDataV3 Members

            /// <summary>
            /// Get the slice size of the operation
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
            }

            /// <summary>
            /// Begin writing a slice - should read or write to whatever we are readin
            /// </summary>
            /// <param name="slice">The slice representing the data bytes and size</param>
            public void BeginWrite(IMultiSlice slice)
            {
                uint address = (uint)(slice.SliceOffset * SliceSize);
                uint count = (uint)slice.Length;

                MbApiResponse response = _params.AlgoSwdDesignSiuEFx32.SWD_StartVerifyBlockDma(
                    address, count);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DownloadError, response.ResponseString);
                }

            }

            public void EndWrite(IMultiSlice slice)
            {
                MbApiResponse response = _params.AlgoSwdDesignSiuEFx32.SWD_WaitBlockDma((uint)(slice.SliceOffset * SliceSize),
                    (uint)slice.Length);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DownloadError, response.ResponseString);
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                    _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            }


            public void EndRange(Int32[] rangeCrc)
            {
            }

            #endregion

            #region Inherited from IConsumeData

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            private bool _enabled = true;

            protected static readonly DataIO.Logger.DAIOLogger Logger =
                DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

            public bool Optional
            {
                get { return true; }
            }


            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }


            public string Name
            {
                get { return "Verify"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }


            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg) { return null; }

            public string Put(string cmd) { return null; }

            #endregion

        }

        /// <summary>
        /// The purpose of this class is to read the flash memory of the Tms320
        /// </summary>
        [Serializable]
        public class AlgoTms320ReadFlashMemory : IProduceDataV3
        {
            /// <summary>
            /// Constructor stores context references
            /// </summary>
            /// <param name="api"></param>
            /// <param name="parameters"></param>
            /// <param name="pageSize"></param>
            public AlgoTms320ReadFlashMemory(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameters, long pageSize, long memoryMapOffset)
            {
                _api = api;
                _params = parameters;
                _pageSize = pageSize;
                _memoryOffset = memoryMapOffset;
            }

            #region Read

            /// <summary>
            /// Read Slices from flash 
            /// </summary>
            /// <param name="dataSlice"> The Data Slice to read</param>
            public void Read(IMultiSlice dataSlice)
            {
                // Reads at _readOffset, which only BeginRange initializes, so BeginRange must come
                // before the first Read of a range.
                MbApiResponse response =
                    _params.AlgoSwdDesignSiuEFx32.SWD_ReadBlockDma(_readOffset, (int)dataSlice.Length,
                        dataSlice.Data);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.Algorithm, response.ResponseString);
                }
                // Advancing by the slice length keeps consecutive slices contiguous; two 1024-byte
                // slices starting at 0x800 read 0x800 and then 0xC00.
                _readOffset += (uint)dataSlice.Length;
            }

            #endregion

            #region Inherited from IProduceData

            public long SliceSize
            {
                get { return _pageSize; }
            }

            #region Private Members
            private SwdSiuEfx32Parameters _params;
            private AlgoPhy.VhdlMB3_V03Api _api;
            private long _pageSize;
            private long _memoryOffset;
            private uint _readOffset;

            #endregion

            private bool _enabled = true;

            protected static readonly DataIO.Logger.DAIOLogger Logger =
                DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Start a range
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info($"   DUT{_params.DutId}  ****   Read - Flash  - Begin Range  ****");
                // Unlike write and verify, this adds the region base. With offset 0, start index 2
                // and 1024-byte slices, the result is 0x800. It uses region.SliceSizeBytes, not
                // _pageSize.
                _readOffset = (uint)(_memoryOffset + startSliceIndex * region.SliceSizeBytes);

                _params.AlgoSwdDesignSiuEFx32.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                    _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            }

            /// <summary>
            /// End the operation
            /// </summary>
            /// <param name="rangeCrc"></param>
            public void EndRange(Int32[] rangeCrc)
            {
                Logger.Info($"   DUT{_params.DutId}  ****   EFx32 Read - Flash  - End Range ****");
            }

            /// <summary>
            /// Is this a mandatory operation
            /// </summary>
            public bool Optional
            {
                get { return true; }
            }

            /// <summary>
            /// Get Or set if the operation is enabled
            /// </summary>
            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }


            /// <summary>
            /// Get the name of the operation
            /// </summary>
            public string Name
            {
                get { return "Read"; }
            }

            /// <summary>
            /// will this modify the device
            /// </summary>
            public bool ModifiesDevice
            {
                get { return false; }
            }

            #endregion

            #region Miscellaneous
            /// <summary>
            /// validate the operation
            /// </summary>
            /// <param name="errors">any errors ?</param>
            /// <returns>true if the op is valid</returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Test this operation
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion
        }


        /// <summary>
        /// The purpose of this class is to Blank Check flash memory of the Tms320
        /// </summary>
        [Serializable]
        public class AlgoTms320BlankCheckFlashMemory : IRepeatDataV3
        {

            /// <summary>
            /// Constructor Pass in some context
            /// </summary>
            /// <param name="api"></param>
            /// <param name="parameters"></param>
            /// <param name="pageSize"></param>
            public AlgoTms320BlankCheckFlashMemory(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameters, long pageSize)
            {
                _parms = parameters;
                _api = api;
                _pageSize = pageSize;
                _enabled = true;

                // One page of 0xFF bytes is the repeated pattern for the blank check.
                _buffer = new byte[pageSize];
                for (int i = 0; i < pageSize; i++)
                {
                    _buffer[i] = 0xFF;
                }
            }

            #region IBlankCheck implementations

            public bool Optional
            {
                get { return true; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "BlankCheck"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            #endregion

            #region Repeat Data Interface

            public long SliceSize
            {
                get { return _pageSize; }
            }

            public long RepeatLength
            {
                get { return _pageSize; }
                // The setter discards the value, so the length always stays _pageSize.
                set { }
            }

            public byte[] RepeatData
            {
                get { return _buffer; }
                // The setter discards the value, so the pattern always stays the 0xFF buffer built
                // in the constructor.
                set { }
            }

            public void BeginWrite(IMultiSlice slice)
            {
                Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check Flash - BeginWrite  ****  ",
                    _parms.DutId);
            }

            public void EndWrite(IMultiSlice slice)
            {
                Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check Flash - EndWrite  ****  ",
                    _parms.DutId);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info("   DUT{0}  ****   BeginRange  ****  ", _parms.DutId);
            }

            public void EndRange(Int32[] rangeCrc)
            {
                Logger.Info("   DUT{0}  ****   EndRange **** ", _parms.DutId);
            }


            #endregion

            #region Inherited for IRepeatData

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg) { return null; }

            public string Put(string cmd) { return null; }
            #endregion


            #region Private members

            private SwdSiuEfx32Parameters _parms;
            private VhdlMB3_V03Api _api;
            private long _pageSize;
            private bool _enabled;
            private readonly byte[] _buffer;


            protected static readonly DataIO.Logger.DAIOLogger Logger =
                DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

            #endregion


        }

        #endregion
    }



    /// <summary>
    /// All data required for EFx32 algo 
    /// </summary>
    [Serializable]
    public class SwdSiuEfx32Parameters : SwdParameters
    {
        /// <summary>
        /// Construct with some defaults
        /// </summary>
        public SwdSiuEfx32Parameters()
        {
            // Stays null until assigned, and every SWD call in this file goes through it.
            AlgoSwdDesignSiuEFx32 = null;
            ProgDelay = 45;
            RegionEnableUserData = true;

        }


        /// <summary>
        /// Access to VHDL Implementation for SWD functions
        /// </summary>
        public AlgoSwdDesignSiuEFx32  AlgoSwdDesignSiuEFx32;
        /// <summary>
        /// Passed to SWD_StartWriteBlockDma for each written slice; it defaults to 45.
        /// </summary>
        public UInt32 ProgDelay;
        public UInt32 StartUpDelay;

        /// <summary>
        /// Erase addresses registers at offsets 0x0C, 0x10, 0x14, 0x1C and 0x40 from this base.
        /// </summary>
        public UInt32 MscBaseAddress;
        public UInt32 DiBaseAddress;

        public uint DeviceInfoPart;
        public uint DeviceInfoFlashSize;

        /// <summary>
        /// Both default to 0, and with a 0 mask the erase check in AlgoEFx32Erase always passes.
        /// </summary>
        public uint MscEraseStatusBitMask;
        public uint MscEraseStatusValue;

        public bool RegionEnableUserData;
    }
}
