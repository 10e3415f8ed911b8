/*
 * Two driver classes for EFR32 devices, built on AlgoEFx32. Each constructor sets the device
 * identity, flash geometry and adapter values. Init turns those values into an SWD parameter set,
 * builds the power-up, power-down, ID-check and erase objects around the FPGA API, and registers
 * the flash regions. ConstructOperationQueue orders a run: the ID check first, the erase when the
 * job setting asks for it, and then region steps chosen by the region job setting. Init must run
 * before ConstructOperationQueue, because the queue reads its first step from the pre-region list
 * that Init appends the ID check to. The two classes differ in flash size, device info values, one
 * erase status value and whether the user data region is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;
using AlgoSwd;
using AlgoBase;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoSiuEFx32
{
    /// <summary>
    /// Driver for the part with 1 MB of main flash. Init leaves out the user data region because
    /// its parameter set has RegionEnableUserData false, yet ConstructOperationQueue still reacts
    /// to region index 1 when the caller passes it.
    /// </summary>
    public class AlgoEfr32Mg21 : AlgoEFx32, IDriverOperationQueue
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="AlgoEfr32Mg21" /> class.
        /// </summary>
        public AlgoEfr32Mg21()
        {
            Name = "EFR32MG21 support";
            DriverFeature = "Main Flash";
            Keywords = "EFR32MG21 Mighty Gecko";
            DeviceId = 0x40C3;
            MemorySize = "1MByte";
            DeviceMenuName = "EFR32MG21A010F1024IM32";
            PartNamesString = DeviceMenuName;
            DevicePackage = "QFN32";
            AdapterListString = "120131";
            // 0x800 pages of 0x200 bytes give 2048 × 512 = 1,048,576 bytes, which matches the
            // 1MByte in MemorySize; Init uses both values to size the main flash region.
            PageSize = 0x200;
            NumUserPages = 0x800;
            // Only stored here. Init copies DeviceInfoPart and DeviceInfoFlashSize into the SWD
            // parameter set, so they must hold their final values before Init runs.
            DeviceInfoPart = 0x115000A;
            DeviceInfoFlashSize = 0x400;

            // Computed after DeviceId is assigned, from DeviceId and the inherited version and
            // flavor values; placed above the DeviceId assignment, it would use the old id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ChipId = new byte[] { 0x00 };
            PinResourceFilter = new string[] { "EX2", "EX3", "EX5", "EX6", "EX9", "EX10&SKIP", "EX11", "EX12", "EX13", "EX14", "EX17" };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            // Created with this driver but not configured until Init passes it the FPGA API and
            // the parameter set.
            AlgoSiuEFx32Data = new AlgoEFx32Data(this);
            // EraseCheck is one of the three settings for which ConstructOperationQueue queues the
            // erase step, so by default a full flow erases before any region step.
            JobBceProcessEnum = JobBceProcessErase.EraseCheck;
            FootNotes = "This Version supports the Main Flash and the User ";
        }

        /// <summary>
        ///     Initalizes this instance.
        /// </summary>
        public override void Init()
        {       
            // Built in Init rather than in the constructor, from the strings the constructor set.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as cast gives null when FpgaApi is not a VhdlMB3_V03Api, and that null would
            // then reach every object built below.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;
            // These parameter values feed power-up, the ID check, the erase and every flash
            // region. MscEraseStatusValue is where this set differs from the MG22 class, and
            // RegionEnableUserData false decides below that the user data region is not created.
            SiuEFx32Parameters = new SwdSiuEfx32Parameters
            {
                DutId = DutId,
                IoVoltage = IoVoltageLevels,
                ApSelectInitVal = 0x00000000,
                ApCswInitValue = 0x23000000,
                NvicBaseAddress = 0xE000E000,
                DwtBaseAddress = 0xE0001000,
                FlashStartAddress = 0x00000000,

                McuId = 0x410FD214,
                DeviceInfoPart = DeviceInfoPart,
                DeviceInfoFlashSize = DeviceInfoFlashSize,
                AlgoSwdDesignSiuEFx32 = new AlgoSwdDesignSiLabEFx32.AlgoSwdDesignSiuEFx32(FpgaApiMb3V03),
                ProgDelay = 45,
                StartUpDelay = 500,

                DP_ID = 0x6BA02477,
                AP_ID = 0x84770001,

                MscBaseAddress = 0x40030000,
                DiBaseAddress = 0x0FE08000,
                MscEraseStatusBitMask = 0xF901003F,
                MscEraseStatusValue = 0x08000008,
                RegionEnableUserData = false
            };
            // Configured before the ID check and erase objects are built, because both take it as
            // an argument.
            AlgoSiuEFx32Data.Init(FpgaApiMb3V03, SiuEFx32Parameters);
            PowerUp = new AlgoEFx32PowerUp(FpgaApiMb3V03, SiuEFx32Parameters);
            PowerDown = new AlgoEFx32PowerDown(FpgaApiMb3V03);
            // Appended to PreRegionOperations; ConstructOperationQueue reads it back as element 0
            // in both flow types.
            PreRegionOperations.Add(new AlgoEFx32IdCheck(FpgaApiMb3V03, SiuEFx32Parameters, AlgoSiuEFx32Data));
            EraseOperation = new AlgoEFx32Erase(FpgaApiMb3V03, SiuEFx32Parameters, AlgoSiuEFx32Data);

            var memoryRegionFeatures = new Dictionary<string, string>();
            // 262144 bytes is 512 pages of 512 bytes, a quarter of this part's main flash.
            memoryRegionFeatures.Add(MemoryRegionV4Features.MaxSubRangeSize, "262144");

            // main flash, pages of 512 bytes
            McuFlash = new AlgoEFx32Flash("Main Flash", 0, NumUserPages, PageSize, memoryRegionFeatures, FpgaApiMb3V03, SiuEFx32Parameters);
            // Main flash is the first region Init adds and the one ConstructOperationQueue treats
            // as index 0.
            MemoryRegions.Add(McuFlash);

            // user data flash, 2 pages
            if (SiuEFx32Parameters.RegionEnableUserData)
            {
                // Two 512-byte pages at 0x0FE00000, 1024 bytes in all; this is skipped for this
                // part because the flag set above is false.
                UserDataFlash = new AlgoEFx32Flash("User Data Flash", 0x0FE00000, 2, PageSize, memoryRegionFeatures, FpgaApiMb3V03, SiuEFx32Parameters);
                MemoryRegions.Add(UserDataFlash);
            }
        }

        /// <summary>
        ///     Validates the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Hands both pre-region and both post-region operation sets to the base check, passes
            // the errors collection by ref, and returns the base result.
            return base.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }


        /// <summary>
        ///     Collect structural device information.
        /// </summary>
        /// <returns> JSON formatted string of collected device info. </returns>
        public override string CollectDeviceInfo()
        {           
            // UniqueOne is used alone for the unique id and again, with UniqueTwo, for the EUI-48;
            // UniqueThree and UniqueFour form the EUI-64. The result reflects whatever those
            // inherited fields hold when this is called.
            string uniqueId = AlgoSiuEFx32Data.FormatUniqueId(UniqueOne);
            string eui48 = AlgoSiuEFx32Data.FormatEui48(UniqueOne, UniqueTwo);
            string eui64 = AlgoSiuEFx32Data.FormatEui64(UniqueThree, UniqueFour);

            var deviceInfo = new DeviceIdentityStrings<string, string, string>(uniqueId, eui48, eui64);
            // Wraps the three strings together with the integer 1, then serializes the wrapper
            // with Json.NET.
            var jsonData = new DeviceInfoEnvelope<int, DeviceIdentityStrings<string, string, string>>(1, deviceInfo);

            return JsonConvert.SerializeObject(jsonData);
        }

        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationQueue = new Queue<DriverOperation>();
            // Region handling is chosen by converting JobProcessEnum to int and comparing it with
            // JobProcessRegion values cast to int.
            var jobRegionUserConfig = Convert.ToInt32(JobProcessEnum);
            // Any flow type other than the two handled here returns an empty queue.
            if (type == ExecutionFlowType.TypeFullFlow)
            {
                // Pre operations
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunVerb, PreRegionOperations[0], null));

                // Erase operations
                var jobBceUserConfig = Convert.ToInt32(JobBceProcessEnum);
                // Erase is queued only for BlankCheckEraseCheck, BlankCheckErase or EraseCheck;
                // any other setting runs the region steps without it. With the constructor default
                // EraseCheck, the queue holds the ID check, then Erase, then the region steps.
                if (jobBceUserConfig == (int)JobBceProcessErase.BlankCheckEraseCheck || 
                    jobBceUserConfig == (int)JobBceProcessErase.BlankCheckErase ||
                    jobBceUserConfig == (int)JobBceProcessErase.EraseCheck)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                // Main Flash
                if ((enabledRegions != null) && (enabledRegions.Contains(0)))
                {
                    // A null enabledRegions skips this block without error. MassErase queues
                    // StartRegion followed by EndRegion for region 0, BlankCheck queues only
                    // EndRegion, and any other setting adds no step for this region.
                    switch (jobRegionUserConfig)
                    {
                        case (int)JobProcessRegion.MassErase:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.StartRegion, null, new int[] { 0 }));
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 0 }));
                                break;
                            }
                        case (int)JobProcessRegion.BlankCheck:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 0 }));
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }

                // User Data Flash
                if ((enabledRegions != null) && (enabledRegions.Contains(1)))
                {
                    // Same choices for region index 1. The check reads only enabledRegions, not
                    // which regions Init registered.
                    switch (jobRegionUserConfig)
                    {
                        case (int)JobProcessRegion.MassErase:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.StartRegion, null, new int[] { 1 }));
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 1 }));
                                break;
                            }
                        case (int)JobProcessRegion.BlankCheck:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 1 }));
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRegionsFlow)
            {
                // Pre operations
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunVerb, PreRegionOperations[0], null));

                // Regions
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    // All enabled indices go into a single AllEnabledRegions entry, placed after
                    // the ID check and with no erase step, unlike the full flow.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.AllEnabledRegions, null, enabledRegions));
                }
                else
                {
                    // Unlike the full flow, a null or empty enabledRegions is an error here, and
                    // the ID check entry already queued is discarded with the queue.
                    throw new ViperException(ErrorCodes.NoRegionEnabled, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return operationQueue;
        }
    }

    /// <summary>
    /// Same driver flow for the part with 512 kB of main flash; here Init always registers the user
    /// data region, which becomes the second region.
    /// </summary>
    public class AlgoEfr32Mg : AlgoEFx32, IDriverOperationQueue
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="AlgoEfr32Mg" /> class.
        /// </summary>
        public AlgoEfr32Mg()
        {
            Name = "EFR32MG22 support";
            DriverFeature = "Main and User Data Flash";
            Keywords = "EFR32MG22 Wireless Gecko";
            DeviceId = 0xD14B;
            MemorySize = "512kByte";
            DeviceMenuName = "EFR32MG22C224F512IM32-C";
            PartNamesString = DeviceMenuName;
            DevicePackage = "QFN32";
            AdapterListString = "120126,320126";
            // 0x400 pages of 0x200 bytes give 1024 × 512 = 524,288 bytes, the 512kByte in
            // MemorySize.
            PageSize = 0x200;
            NumUserPages = 0x400;
            DeviceInfoPart = 0x11608B0;
            DeviceInfoFlashSize = 0x200;

            // Must follow the DeviceId assignment above, since the driver id is derived from it.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ChipId = new byte[] { 0x00 };
            PinResourceFilter = new string[] { "EX2", "EX3", "EX5", "EX6", "EX9", "EX10&SKIP", "EX11", "EX12", "EX13", "EX14", "EX17" };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            AlgoSiuEFx32Data = new AlgoEFx32Data(this);
            // As in the MG21 class, this default makes ConstructOperationQueue queue the erase
            // step in the full flow.
            JobBceProcessEnum = JobBceProcessErase.EraseCheck;
            FootNotes = "This Version supports the Main Flash and the User ";
        }

        /// <summary>
        ///     Initalizes this instance.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // A null result from the as cast would be passed to every object built in this method.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;
            // Same values as the MG21 class except MscEraseStatusValue. RegionEnableUserData is
            // not set here, and the user data region below is added without checking it.
            SiuEFx32Parameters = new SwdSiuEfx32Parameters
            {
                DutId = DutId,
                IoVoltage = IoVoltageLevels,
                ApSelectInitVal = 0x00000000,
                ApCswInitValue = 0x23000000,
                NvicBaseAddress = 0xE000E000,
                DwtBaseAddress = 0xE0001000,
                FlashStartAddress = 0x00000000,

                McuId = 0x410FD214,
                DeviceInfoPart = DeviceInfoPart,
                DeviceInfoFlashSize = DeviceInfoFlashSize,
                AlgoSwdDesignSiuEFx32 = new AlgoSwdDesignSiLabEFx32.AlgoSwdDesignSiuEFx32(FpgaApiMb3V03),
                ProgDelay = 45,
                StartUpDelay = 500,

                DP_ID = 0x6BA02477,
                AP_ID = 0x84770001,

                MscBaseAddress = 0x40030000,
                DiBaseAddress = 0x0FE08000,
                MscEraseStatusBitMask = 0xF901003F,
                MscEraseStatusValue = 0x09000008
            };

            // Must be configured before the ID check and erase objects that take it as an
            // argument.
            AlgoSiuEFx32Data.Init(FpgaApiMb3V03, SiuEFx32Parameters);
            PowerUp = new AlgoEFx32PowerUp(FpgaApiMb3V03, SiuEFx32Parameters);
            PowerDown = new AlgoEFx32PowerDown(FpgaApiMb3V03);
            // Becomes element 0 of PreRegionOperations, which ConstructOperationQueue queues
            // first.
            PreRegionOperations.Add(new AlgoEFx32IdCheck(FpgaApiMb3V03, SiuEFx32Parameters, AlgoSiuEFx32Data));
            EraseOperation = new AlgoEFx32Erase(FpgaApiMb3V03, SiuEFx32Parameters, AlgoSiuEFx32Data);

            var memoryRegionFeatures = new Dictionary<string, string>();
            // 262144 bytes is 512 pages, half of this part's 1024-page main flash.
            memoryRegionFeatures.Add(MemoryRegionV4Features.MaxSubRangeSize, "262144");

            // main flash, pages of 512 bytes
            McuFlash = new AlgoEFx32Flash("Main Flash", 0, NumUserPages, PageSize, memoryRegionFeatures, FpgaApiMb3V03, SiuEFx32Parameters);
            MemoryRegions.Add(McuFlash);

            // user data flash, 2 pages
            UserDataFlash = new AlgoEFx32Flash("User Data Flash", 0x0FE00000, 2, PageSize, memoryRegionFeatures, FpgaApiMb3V03, SiuEFx32Parameters);
            // Second region added, matching index 1 in ConstructOperationQueue; 2 pages × 512
            // bytes = 1024 bytes starting at 0x0FE00000.
            MemoryRegions.Add(UserDataFlash);
        }

        /// <summary>
        ///     Validates the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Same delegation to the base check as in the MG21 class.
            return base.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }


        /// <summary>
        ///     Collect structural device information.
        /// </summary>
        /// <returns> JSON formatted string of collected device info. </returns>
        public override string CollectDeviceInfo()
        {
            // The identifiers come from the inherited UniqueOne to UniqueFour fields, formatted
            // the same way as in the MG21 class.
            string uniqueId = AlgoSiuEFx32Data.FormatUniqueId(UniqueOne);
            string eui48 = AlgoSiuEFx32Data.FormatEui48(UniqueOne, UniqueTwo);
            string eui64 = AlgoSiuEFx32Data.FormatEui64(UniqueThree, UniqueFour);

            var deviceInfo = new DeviceIdentityStrings<string, string, string>(uniqueId, eui48, eui64);
            var jsonData = new DeviceInfoEnvelope<int, DeviceIdentityStrings<string, string, string>>(1, deviceInfo);

            return JsonConvert.SerializeObject(jsonData);
        }

        /// <summary>
        /// Builds the same queue as the MG21 class; here region index 1 refers to the user data
        /// region that Init registers.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationQueue = new Queue<DriverOperation>();
            var jobRegionUserConfig = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.TypeFullFlow)
            {
                // Pre operations
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunVerb, PreRegionOperations[0], null));

                // Erase operations
                var jobBceUserConfig = Convert.ToInt32(JobBceProcessEnum);
                if (jobBceUserConfig == (int)JobBceProcessErase.BlankCheckEraseCheck ||
                    jobBceUserConfig == (int)JobBceProcessErase.BlankCheckErase ||
                    jobBceUserConfig == (int)JobBceProcessErase.EraseCheck)
                {
                    // Queued between the ID check and the region steps, so regions are handled
                    // after the erase.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                // Main Flash
                if ((enabledRegions != null) && (enabledRegions.Contains(0)))
                {
                    // MassErase gives StartRegion then EndRegion for main flash, BlankCheck gives
                    // only EndRegion, and any other setting gives nothing.
                    switch (jobRegionUserConfig)
                    {
                        case (int)JobProcessRegion.MassErase:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.StartRegion, null, new int[] { 0 }));
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 0 }));
                                break;
                            }
                        case (int)JobProcessRegion.BlankCheck:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 0 }));
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }

                // User Data Flash
                if ((enabledRegions != null) && (enabledRegions.Contains(1)))
                {
                    // User data flash follows main flash in the queue when both indices are
                    // enabled.
                    switch (jobRegionUserConfig)
                    {
                        case (int)JobProcessRegion.MassErase:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.StartRegion, null, new int[] { 1 }));
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 1 }));
                                break;
                            }
                        case (int)JobProcessRegion.BlankCheck:
                            {
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new int[] { 1 }));
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRegionsFlow)
            {
                // Pre operations
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunVerb, PreRegionOperations[0], null));

                // Regions
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    // The caller's array is passed as is, so the entry holds every index the
                    // caller enabled.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.AllEnabledRegions, null, enabledRegions));
                }
                else
                {
                    // Thrown for a null or empty region list, before any queue is returned.
                    throw new ViperException(ErrorCodes.NoRegionEnabled, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return operationQueue;
        }
    }
}
