// Stand-in for the programmer host's framework: the SWD driver base class, its parameters and the
// ARM ADIv5 SWD request, register-bit and address tables. Only the members the drivers call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSwd
{
    /// <summary>
    /// Base of the SWD drivers: the catalogue entry, the operations and the memory regions the host runs.
    /// </summary>
    public class AlgoSwd
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The driver's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// What the driver supports.
        /// </summary>
        public string DriverFeature { get; set; }

        /// <summary>
        /// Search keywords.
        /// </summary>
        public string Keywords { get; set; }

        /// <summary>
        /// The memory size shown in the catalogue.
        /// </summary>
        public string MemorySize { get; set; }

        /// <summary>
        /// The part shown in the device menu.
        /// </summary>
        public string DeviceMenuName { get; set; }

        /// <summary>
        /// The supported part names, comma separated.
        /// </summary>
        public string PartNamesString { get; set; }

        /// <summary>
        /// The package.
        /// </summary>
        public string DevicePackage { get; set; }

        /// <summary>
        /// The socket adapter ids, comma separated.
        /// </summary>
        public string AdapterListString { get; set; }

        /// <summary>
        /// Notes shown in the catalogue.
        /// </summary>
        public string FootNotes { get; set; }

        /// <summary>
        /// The device maker.
        /// </summary>
        public ManufacturerList Manufacturer { get; set; }

        /// <summary>
        /// The I/O voltage the device runs at.
        /// </summary>
        public VoltageLevels IoVoltageLevels { get; set; }

        /// <summary>
        /// The driver type version.
        /// </summary>
        public UInt32 AlgoTypeVersion { get; set; }

        /// <summary>
        /// The driver version.
        /// </summary>
        public UInt32 Version { get; set; }

        /// <summary>
        /// The driver flavor.
        /// </summary>
        public UInt32 AlgoFlavor { get; set; }

        /// <summary>
        /// The device id of the catalogue.
        /// </summary>
        public UInt32 DeviceId { get; set; }

        /// <summary>
        /// The flash page size in bytes.
        /// </summary>
        public UInt32 PageSize { get; set; }

        /// <summary>
        /// The number of main flash pages.
        /// </summary>
        public UInt32 NumUserPages { get; set; }

        /// <summary>
        /// The catalogue id of the driver (see <see cref="CalculateDriverId" />).
        /// </summary>
        public UInt32 DriverId { get; set; }

        /// <summary>
        /// The chip id bytes.
        /// </summary>
        public byte[] ChipId { get; set; }

        /// <summary>
        /// The programmer pins the driver uses.
        /// </summary>
        public string[] PinResourceFilter { get; set; }

        /// <summary>
        /// The socket adapter ids, from <see cref="AdapterListString" />.
        /// </summary>
        public List<string> AdapterIds { get; set; }

        /// <summary>
        /// The supported part names, from <see cref="PartNamesString" />.
        /// </summary>
        public List<string> PartNames { get; set; }

        /// <summary>
        /// The FPGA design version.
        /// </summary>
        public AlgoVersioning AlgoVersioning { get; set; }

        /// <summary>
        /// The job's blank check / erase setting.
        /// </summary>
        public JobBceProcessErase JobBceProcessEnum { get; set; }

        /// <summary>
        /// The job's region processing.
        /// </summary>
        public JobProcessRegion JobProcessEnum { get; set; }

        /// <summary>
        /// The programmer's FPGA, set by the host.
        /// </summary>
        public VhdlMB3Api FpgaApi { get; set; }

        /// <summary>
        /// The FPGA as its MB3 V03 design.
        /// </summary>
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

        /// <summary>
        /// The socket number, set by the host.
        /// </summary>
        public int DutId { get; set; }

        /// <summary>
        /// The power up step.
        /// </summary>
        public IRun PowerUp { get; set; }

        /// <summary>
        /// The power down step.
        /// </summary>
        public IRun PowerDown { get; set; }

        /// <summary>
        /// The chip erase step.
        /// </summary>
        public IRun EraseOperation { get; set; }

        /// <summary>
        /// The operations before the regions.
        /// </summary>
        public List<IOperation> PreRegionOperations { get; } = new List<IOperation>();

        /// <summary>
        /// The second set of operations before the regions.
        /// </summary>
        public List<IOperation> PreRegionOperationsSet2 { get; } = new List<IOperation>();

        /// <summary>
        /// The operations after the regions.
        /// </summary>
        public List<IOperation> PostRegionOperations { get; } = new List<IOperation>();

        /// <summary>
        /// The second set of operations after the regions.
        /// </summary>
        public List<IOperation> PostRegionOperationsSet2 { get; } = new List<IOperation>();

        /// <summary>
        /// The memory regions, in the order the host numbers them.
        /// </summary>
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        /// <summary>
        /// Builds the operations and regions once the host has set the FPGA and the socket.
        /// </summary>
        public virtual void Init()
        {
        }

        /// <summary>
        /// Validates the driver's operations.
        /// </summary>
        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// The device information the host stores, as JSON.
        /// </summary>
        public virtual string CollectDeviceInfo()
        {
            return string.Empty;
        }

        /// <summary>
        /// Combines device id, version, type version and flavor into the catalogue id.
        /// </summary>
        protected UInt32 CalculateDriverId(UInt32 deviceId, UInt32 version, UInt32 typeVersion, UInt32 flavor)
        {
            return (deviceId << 16) | ((version & 0xFF) << 8) | ((typeVersion & 0xF) << 4) | (flavor & 0xF);
        }

        /// <summary>
        /// Splits a comma separated adapter list.
        /// </summary>
        protected List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        /// <summary>
        /// Splits a comma separated part name list.
        /// </summary>
        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        /// <summary>
        /// Validates every operation of the lists; true when all of them are valid.
        /// </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IOperation>[] operationLists)
        {
            errors = errors ?? new Collection<DriverValidationError>();
            bool valid = true;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                valid &= operation.Validate(errors);
            }
            return valid;
        }

        private static List<string> SplitList(string list)
        {
            return list.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }
    }

    /// <summary>
    /// The parameters every SWD driver shares.
    /// </summary>
    [Serializable]
    public class SwdParameters
    {
        public int DutId;
        public VoltageLevels IoVoltage;
        public UInt32 ApSelectInitVal;
        public UInt32 ApCswInitValue;
        public UInt32 NvicBaseAddress;
        public UInt32 DwtBaseAddress;
        public UInt32 FlashStartAddress;
        public UInt32 McuId;
        public UInt32 DP_ID;
        public UInt32 AP_ID;
    }

    /// <summary>
    /// SWD request bytes (ARM ADIv5): start, APnDP, RnW, A[3:2], parity, stop, park.
    /// </summary>
    public static class SwdCommand
    {
        public const UInt32 SWD_DP_ABORT_WR = 0x81;
        public const UInt32 SWD_DP_IDCODE_RD = 0xA5;
        public const UInt32 SWD_DP_CTRLSTAT_WR = 0xA9;
        public const UInt32 SWD_DP_CTRLSTAT_RD = 0x8D;
        public const UInt32 SWD_DP_SELECT_WR = 0xB1;
        public const UInt32 SWD_DP_RDBUFF_RD = 0xBD;
        public const UInt32 SWD_AP_CSW_WR = 0xA3;
        public const UInt32 SWD_AP_IDR_RD = 0x9F; // with AP bank 0xF selected
    }

    /// <summary>
    /// Register bits of the DP, the MEM-AP and the Cortex-M debug registers.
    /// </summary>
    public static class SwdRegisterBits
    {
        public const UInt32 SWD_DP_CTRLSTAT_CSYSPWRUPREQ = 1u << 30;
        public const UInt32 SWD_DP_CTRLSTAT_CDBGPWRUPREQ = 1u << 28;
        public const UInt32 SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK = (1u << 31) | (1u << 29);
        public const UInt32 SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK2 = (1u << 31) | (1u << 29);
        public const UInt32 SWD_DP_ABORT_STKCMPCLR = 1u << 1;
        public const UInt32 SWD_DP_ABORT_STKERRCLR = 1u << 2;
        public const UInt32 SWD_DP_ABORT_WDERRCLR = 1u << 3;
        public const UInt32 SWD_DP_ABORT_ORUNERRCLR = 1u << 4;
        public const UInt32 SWD_AP_CSW_32BIT = 0x2;
        public const UInt32 SWD_AP_CSW_ADDRINC = 0x10;
        public const UInt32 DHCSR_C_DEBUGEN = 0xA05F0001;
        public const UInt32 DHCSR_C_HALT = 0x2;
        public const UInt32 DEMCR_VC_CORERESET = 0x1;
        public const UInt32 AIRCR_SYSRESETREQ = 0x05FA0004;
    }

    /// <summary>
    /// Offsets of the Cortex-M system control registers from the SCS base.
    /// </summary>
    public static class SwdAddressOffset
    {
        public const UInt32 CPUID_ADDR_OFFSET = 0xD00;
        public const UInt32 AIRCR_ADDR_OFFSET = 0xD0C;
        public const UInt32 DHCSR_ADDR_OFFSET = 0xDF0;
        public const UInt32 DEMCR_ADDR_OFFSET = 0xDFC;
    }
}
