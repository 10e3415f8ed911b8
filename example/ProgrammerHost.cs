using System;
using System.Collections.Generic;
using System.Linq;
using AlgoPhy;
using AlgoSiuEFx32;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace Efr32Example
{
    /// <summary>
    /// The programmer host's part: joins the drivers to the FPGA, puts a chip in the socket and
    /// hands the regions' data to the drivers' operations, slice by slice.
    /// </summary>
    public static class ProgrammerHost
    {
        /// <summary>
        /// The unique-id words of the chips this host puts in the socket.
        /// </summary>
        public static readonly UInt32[] UniqueIds = { 0x44332211, 0x88776655, 0xCCBBAA99, 0x00FFEEDD };

        /// <summary>
        /// Joins a driver to the FPGA at socket 1 and 3.3 V, and initializes it.
        /// </summary>
        public static T Join<T>(T driver, VhdlMB3_V03Api fpga) where T : AlgoEFx32
        {
            // All settings are made before Init() so it runs with them.
            driver.FpgaApi = fpga;
            driver.DutId = 1;
            driver.IoVoltageLevels = VoltageLevels.V3_3;
            driver.Init();
            return driver;
        }

        /// <summary>
        /// Puts a chip of the given driver's part in the socket, its identity taken from that driver's parameters.
        /// </summary>
        public static SocketChip PutChipInSocket(VhdlMB3_V03Api fpga, AlgoEFx32 part)
        {
            var parameters = part.SiuEFx32Parameters;
            var chip = new SocketChip { DpId = parameters.DP_ID, ApId = parameters.AP_ID };
            // Device-info words go at fixed offsets from DiBaseAddress. The unique-id words follow
            // from +0x40, so word 3 lands at +0x4C.
            chip.WriteWord(parameters.DiBaseAddress + 0x04, parameters.DeviceInfoPart);
            chip.WriteWord(parameters.DiBaseAddress + 0x0C, parameters.DeviceInfoFlashSize);
            for (UInt32 i = 0; i < UniqueIds.Length; i++)
            {
                chip.WriteWord(parameters.DiBaseAddress + 0x40 + 4 * i, UniqueIds[i]);
            }
            chip.WriteWord(parameters.MscBaseAddress + 0x1C, parameters.MscEraseStatusValue);
            // The chip is attached only after all its words are written.
            fpga.Socket = chip;
            return chip;
        }

        /// <summary>
        /// Finds a data operation of a region by its name ("Program", "Verify", "Read").
        /// </summary>
        public static T Operation<T>(MemoryRegionV4 region, string name) where T : IOperation
        {
            // First throws if no operation has that name; the cast throws if it is not a T.
            return (T)region.Operations.First(operation => operation.Name == name);
        }

        /// <summary>
        /// Hands data from the region's start to consuming operations, one multi-slice per sub-range:
        /// each range is begun, its bytes streamed into the FPGA, and each multi-slice written, in the
        /// order of the operations.
        /// </summary>
        public static void Consume(MemoryRegionV4 region, byte[] data, VhdlMB3_V03Api fpga, params IConsumeDataV3[] operations)
        {
            // Each phase runs on every operation before the next phase starts. The bytes are
            // streamed into the FPGA after BeginRange and before BeginWrite.
            foreach (var slice in SubRanges(region, data))
            {
                Array.ForEach(operations, operation => operation.BeginRange(region, StartSliceIndex(region, slice)));
                fpga.StartWriteDmaTransfer(slice.Data, (int)slice.Length);
                Array.ForEach(operations, operation => operation.BeginWrite(slice));
                Array.ForEach(operations, operation => operation.EndWrite(slice));
                Array.ForEach(operations, operation => operation.EndRange(null));
            }
        }

        /// <summary>
        /// Reads the region's first bytes through its "Read" operation.
        /// </summary>
        public static byte[] Read(MemoryRegionV4 region, int length)
        {
            var read = Operation<IProduceDataV3>(region, "Read");
            var data = new byte[length];
            foreach (var slice in SubRanges(region, data))
            {
                read.BeginRange(region, StartSliceIndex(region, slice));
                read.Read(slice);
                read.EndRange(null);
                // slice.Data is a copy made by SubRanges, so read bytes reach data only here.
                // Example: MemoryMapOffset 0x8000, SliceSizeBytes 0x100, start 0x2000 gives
                // SliceOffset 0x82, index 0x20, byte offset 0x2000.
                slice.Data.CopyTo(data, StartSliceIndex(region, slice) * region.SliceSizeBytes);
            }
            return data;
        }

        /// <summary>
        /// Blank-checks the whole region: its blank check operation's pattern, run through that
        /// operation's hooks and checked by the region's "Verify" operation.
        /// </summary>
        public static void BlankCheck(MemoryRegionV4 region, VhdlMB3_V03Api fpga)
        {
            // Throws InvalidCastException unless the first blank check operation is an
            // IRepeatDataV3.
            var blankCheck = (IRepeatDataV3)region.BlankCheckOperation[0];
            var pattern = new byte[region.Size];
            for (long i = 0; i < pattern.Length; i++)
            {
                // Tiles the repeat data over the region: with RepeatLength 4, byte 6 takes
                // RepeatData[2]. A RepeatLength of 0 throws DivideByZeroException.
                pattern[i] = blankCheck.RepeatData[i % blankCheck.RepeatLength];
            }
            // The blank check operation runs each phase before Verify does.
            Consume(region, pattern, fpga, blankCheck, Operation<IConsumeDataV3>(region, "Verify"));
        }

        private static long StartSliceIndex(MemoryRegionV4 region, IMultiSlice slice)
        {
            // Division binds first. The index is exact only when MemoryMapOffset and the sub-range
            // size are multiples of SliceSizeBytes.
            return slice.SliceOffset - region.MemoryMapOffset / region.SliceSizeBytes;
        }

        private static IEnumerable<MultiSlice> SubRanges(MemoryRegionV4 region, byte[] data)
        {
            // Must parse to a positive number. With 0, start never advances and the loop never
            // ends.
            long maxSubRange = long.Parse(region.Features[MemoryRegionV4Features.MaxSubRangeSize]);
            for (long start = 0; start < data.Length; start += maxSubRange)
            {
                // The last sub-range is shorter: 0x2800 bytes with a maximum of 0x1000 gives
                // 0x1000, 0x1000 and 0x800. Empty data yields none.
                int length = (int)Math.Min(maxSubRange, data.Length - start);
                yield return new MultiSlice
                {
                    SliceOffset = (region.MemoryMapOffset + start) / region.SliceSizeBytes,
                    Length = length,
                    Data = data.AsSpan((int)start, length).ToArray()
                };
            }
        }

        /// <summary>
        /// A run of slices with their bytes.
        /// </summary>
        public class MultiSlice : IMultiSlice
        {
            public long SliceOffset { get; set; }

            public long Length { get; set; }

            public byte[] Data { get; set; }
        }
    }
}
