/*
 * Describes one EFR32BG22 part to the driver framework and builds the steps that act on it. The
 * constructor sets catalog data: names, package, adapters, page size and count, and the expected
 * DEVINFO part and flash size. Init must run after it, because it reads the FPGA API and those
 * values to create one SwdSiuEfx32Parameters. It then hands that instance to the power, ID check,
 * erase and flash-region objects. ConstructOperationQueue turns a flow type and enabled region
 * indexes into ordered operations that start with the ID check. CollectDeviceInfo serializes
 * UniqueOne to UniqueFour as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using Newtonsoft.Json;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoSiuEFx32
{
    public class AlgoEfr32Bg : AlgoEFx32, IDriverOperationQueue
    {
        public AlgoEfr32Bg() : base()
        {
            this.Name = "EFR32BG22 support";
            this.DriverFeature = "Main and User Data Flash";
            this.Keywords = "EFR32BG22 Wireless Gecko";
            // CalculateDriverId below uses this value, so changing it changes DriverId.
            this.DeviceId = 0x00005929;             //22825    
            this.MemorySize = "512kByte";
            this.DeviceMenuName = "EFR32BG22C224F512GM32-C";

            this.PartNamesString = "EFR32BG22C224F512GM32-C,EFR32BG22C224F512IM32-C";
            this.DevicePackage = "QFN32";
            this.AdapterListString = "120126,320126";
            this.PageSize = 512;
            // 1024 pages of 512 bytes give 524288 bytes, which matches the 512kByte MemorySize.
            // Init uses both values for the Main Flash region.
            NumUserPages = 1024;
            // The ID check compares this with DEVINFO_PART from the chip under mask 0x3F3FFFFF, so
            // bits outside that mask may differ.
            DeviceInfoPart = 0x021608B0;
            // The ID check compares this with the low 16 bits of DEVINFO_MSIZE.
            DeviceInfoFlashSize = 512;


            // DriverId is computed once here, so setting DeviceId later would not update it.
            this.DriverId = CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            // chip id
            this.ChipId = new byte[1];
            this.PinResourceFilter = new[] { "EX2", "EX3", "EX5", "EX6", "EX9", "EX10&SKIP", "EX11", "EX12", "EX13", "EX14", "EX17" };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // Created with this driver here, then joined to the FPGA API and parameters in Init.
            AlgoSiuEFx32Data = new AlgoEFx32Data(this);

            // EraseCheck is one of the three values for which ConstructOperationQueue queues the
            // erase step.
            JobBceProcessEnum = JobBceProcessErase.EraseCheck;

            FootNotes = "This Version supports the Main Flash and the User ";
        }

        public override void Init()
        {
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The 'as' cast gives null if FpgaApi is another type, and every object built below
            // receives this value.
            FpgaApiMb3V03 = this.FpgaApi as VhdlMB3_V03Api;

            // One instance is shared by the data object, power-up, ID check, erase and both flash
            // regions, so all of them see the same addresses and IDs.
            SiuEFx32Parameters = new SwdSiuEfx32Parameters
            {
                DutId = this.DutId,
                IoVoltage = this.IoVoltageLevels,
                ApSelectInitVal      = 0x00000000,
                ApCswInitValue       = 0x23000000,
                NvicBaseAddress      = 0xE000E000,          
                DwtBaseAddress       = 0xE0001000,
                FlashStartAddress    = 0x00000000,
                //look into ID (ARCID) register for device architecture
                McuId = 0x410FD214,
                DeviceInfoPart = DeviceInfoPart,
                DeviceInfoFlashSize = DeviceInfoFlashSize, 
                AlgoSwdDesignSiuEFx32 = new AlgoSwdDesignSiLabEFx32.AlgoSwdDesignSiuEFx32(FpgaApiMb3V03), 
                
                 ProgDelay                   = 45,
                 StartUpDelay                = 500,
                 DP_ID                       = 0x6BA02477,
                 AP_ID                       = 0x84770001,
                 MscBaseAddress              = 0x40030000,
                 DiBaseAddress               = 0x0FE08000,
                 MscEraseStatusBitMask       = 0xF901003F,
                 MscEraseStatusValue         = 0x09000008
            };

            AlgoSiuEFx32Data.Init(FpgaApiMb3V03, SiuEFx32Parameters);
            // PowerUp reads IoVoltage only in its constructor, so the IoVoltageLevels value at
            // this moment decides its voltages.
            PowerUp = new AlgoEFx32PowerUp(FpgaApiMb3V03, SiuEFx32Parameters);
            PowerDown = new AlgoEFx32PowerDown(FpgaApiMb3V03);

            // The ID check must stay at index 0, because both flows in ConstructOperationQueue run
            // PreRegionOperations[0] first.
            PreRegionOperations.Add(new AlgoEFx32IdCheck(FpgaApiMb3V03, SiuEFx32Parameters, AlgoSiuEFx32Data));
            EraseOperation = new AlgoEFx32Erase(FpgaApiMb3V03, SiuEFx32Parameters, AlgoSiuEFx32Data);


            // The same dictionary is passed to both flash regions.
            var advProperties = new Dictionary<string, string>
            {
                {MemoryRegionV4Features.MaxSubRangeSize, "262144"}

            };

            // Main Flash is added first and User Data Flash second. ConstructOperationQueue's
            // comments treat index 0 as Main Flash and index 1 as User Data Flash, so keep this
            // order.
            McuFlash = new AlgoEFx32Flash("Main Flash", 0, NumUserPages, PageSize, advProperties,
                FpgaApiMb3V03, SiuEFx32Parameters);
            MemoryRegions.Add(McuFlash);

            // Two pages of PageSize make 2 × 512 = 1024 bytes, starting at 0x0FE00000.
            UserDataFlash = new AlgoEFx32Flash("User Data Flash", 0x0FE00000, 2, PageSize, advProperties,
                FpgaApiMb3V03, SiuEFx32Parameters);
            MemoryRegions.Add(UserDataFlash);
        }

        public override Boolean Validate(ref Collection<DriverValidationError> errors)
        {
            // Only the four pre- and post-region operation lists are validated; memory regions are
            // not passed.
            return this.ValidateOperations(ref errors, this.PreRegionOperations,
                this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
        }

        public override string CollectDeviceInfo()
        {
            //JSON device info data
            //1:2 Unique ID
            var uniqueId = AlgoSiuEFx32Data.FormatUniqueId(UniqueOne);
            // The EUI-48 is built from UniqueOne and UniqueTwo, and the EUI-64 from UniqueThree
            // and UniqueFour.
            var eui48 = AlgoSiuEFx32Data.FormatEui48(UniqueOne, UniqueTwo);
            var eui64 = AlgoSiuEFx32Data.FormatEui64(UniqueThree, UniqueFour);
            var deviceInfo = new DeviceIdentityStrings<string, string, string>
            (
                uniqueId,
                eui48,
                eui64
            );
            var data = new DeviceInfoEnvelope<int, DeviceIdentityStrings<string, string, string>>(1, deviceInfo);

            //Default Newtonsoft serialization for Viper codebase
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Build the operation queue appropriate to this job.
        /// This will be invoked at the start of every Operation via the new Flow feature. 
        /// </summary>
        /// <param name="type">Specifies the execution flow.</param>
        /// <param name="enabledRegions">Specifies the regions to operate on or null for all of them.</param>
        /// <returns>A queue of driver operations</returns>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();
            // JobProcessEnum picks the steps for each region and is compared with JobProcessRegion
            // values below.
            var processId = Convert.ToInt32(JobProcessEnum);
            // In the full flow, a null enabledRegions is accepted and yields only the ID check and
            // possibly the erase; the regions flow throws instead.
            if (type == ExecutionFlowType.TypeFullFlow)
            {
                // --------------------------- Erase flows -----------------------------
                // IDCODE
                queue.Enqueue(new DriverOperation(DriverOperationType.RunVerb, this.PreRegionOperations[0]));
                // Erase
                var jobBceProcessId = Convert.ToInt32(JobBceProcessEnum);
                // Only BlankCheckEraseCheck, BlankCheckErase and EraseCheck queue the erase; any
                // other value skips it, but the region steps still follow.
                if (jobBceProcessId == (int)JobBceProcessErase.BlankCheckEraseCheck ||
                    jobBceProcessId == (int)JobBceProcessErase.BlankCheckErase ||
                    jobBceProcessId == (int)JobBceProcessErase.EraseCheck)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation));
                }

                // Main Flash
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // MassErase queues StartRegion then EndRegion, BlankCheck queues only
                    // EndRegion, and any other process adds nothing. For example, EraseCheck with
                    // MassErase and regions {0,1} gives ID check, Erase, Start 0, End 0, Start 1,
                    // End 1.
                    switch (processId)
                    {
                        case (int)JobProcessRegion.MassErase:  // jobProcess.eProgramAndVerify
                            queue.Enqueue(new DriverOperation(DriverOperationType.StartRegion, null, new[] { 0 }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new[] { 0 }));
                            break;
                        case (int)JobProcessRegion.BlankCheck: // jobProcess.eVerify
                            queue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new[] { 0 }));
                            break;
                    }
                }

                // User Data Flash
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    switch (processId)
                    {
                        case (int)JobProcessRegion.MassErase:  // jobProcess.eProgramAndVerify
                            queue.Enqueue(new DriverOperation(DriverOperationType.StartRegion, null, new[] { 1 }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new[] { 1 }));
                            break;
                        case (int)JobProcessRegion.BlankCheck: // jobProcess.eVerify
                            queue.Enqueue(new DriverOperation(DriverOperationType.EndRegion, null, new[] { 1 }));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRegionsFlow)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.RunVerb, this.PreRegionOperations[0]));
                // A null or empty array throws here, after the ID check was enqueued, so no queue
                // is returned.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.AllEnabledRegions, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.UnexpectedError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // Any other flow type returns an empty queue.
            return queue;
        }
    }
}
