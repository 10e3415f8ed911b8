// Stand-in for the programmer host's framework: the driver interface (operations, memory regions,
// operation queue, attributes) and the memory region base class. Only the members the drivers call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// A validation error of a driver or operation.
    /// </summary>
    public class DriverValidationError
    {
    }

    /// <summary>
    /// An operation that the host runs.
    /// </summary>
    public interface IOperation
    {
        /// <summary>
        /// The name the host shows.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Validates the operation; errors are added to the collection.
        /// </summary>
        bool Validate(Collection<DriverValidationError> errors);
    }

    /// <summary>
    /// An operation that runs as one step.
    /// </summary>
    public interface IRun : IOperation
    {
        /// <summary>
        /// Runs the step.
        /// </summary>
        void Run();
    }

    /// <summary>
    /// A slice run of a region's data.
    /// </summary>
    public interface IMultiSlice
    {
        /// <summary>
        /// The index of the first slice in the device address space.
        /// </summary>
        long SliceOffset { get; }

        /// <summary>
        /// The number of bytes.
        /// </summary>
        long Length { get; }

        /// <summary>
        /// The bytes.
        /// </summary>
        byte[] Data { get; }
    }

    /// <summary>
    /// A memory region of the device.
    /// </summary>
    public interface IMemoryRegion
    {
        /// <summary>
        /// The slice size in bytes.
        /// </summary>
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// An operation that takes a region's data from the host, range by range.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        /// <summary>
        /// The slice size in bytes.
        /// </summary>
        long SliceSize { get; }

        /// <summary>
        /// Starts a range at a slice index within the region.
        /// </summary>
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        /// <summary>
        /// Starts a multi-slice whose bytes the host streamed into the FPGA.
        /// </summary>
        void BeginWrite(IMultiSlice slice);

        /// <summary>
        /// Completes a multi-slice.
        /// </summary>
        void EndWrite(IMultiSlice slice);

        /// <summary>
        /// Ends the range.
        /// </summary>
        void EndRange(Int32[] rangeCrc);
    }

    /// <summary>
    /// An operation that hands a region's data to the host, range by range.
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        /// <summary>
        /// Starts a range at a slice index within the region.
        /// </summary>
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        /// <summary>
        /// Fills the multi-slice's bytes.
        /// </summary>
        void Read(IMultiSlice dataSlice);

        /// <summary>
        /// Ends the range.
        /// </summary>
        void EndRange(Int32[] rangeCrc);
    }

    /// <summary>
    /// A data operation whose data is one pattern repeated over the region (blank check).
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        /// <summary>
        /// The pattern.
        /// </summary>
        byte[] RepeatData { get; }

        /// <summary>
        /// The pattern's length.
        /// </summary>
        long RepeatLength { get; }
    }

    /// <summary>
    /// The kinds of step in an operation queue.
    /// </summary>
    public enum DriverOperationType
    {
        RunVerb,
        Erase,
        StartRegion,
        EndRegion,
        AllEnabledRegions
    }

    /// <summary>
    /// The execution flows a host asks a queue for.
    /// </summary>
    public enum ExecutionFlowType
    {
        TypeFullFlow,
        TypeRegionsFlow
    }

    /// <summary>
    /// The job's blank check / erase settings.
    /// </summary>
    public enum JobBceProcessErase
    {
        EraseCheck = 1,
        BlankCheckErase = 3,
        BlankCheckEraseCheck = 4
    }

    /// <summary>
    /// The job's region processing.
    /// </summary>
    public enum JobProcessRegion
    {
        MassErase = 0,
        BlankCheck = 1
    }

    /// <summary>
    /// One step of an operation queue.
    /// </summary>
    public class DriverOperation
    {
        /// <summary>
        /// Creates a step with its operation and regions.
        /// </summary>
        public DriverOperation(DriverOperationType type, IOperation operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        /// <summary>
        /// The kind of step.
        /// </summary>
        public DriverOperationType Type { get; }

        /// <summary>
        /// The operation to run, or null for a region step.
        /// </summary>
        public IOperation Operation { get; }

        /// <summary>
        /// The regions of a region step.
        /// </summary>
        public int[] Regions { get; }
    }

    /// <summary>
    /// A driver that builds its own operation queue.
    /// </summary>
    public interface IDriverOperationQueue
    {
        /// <summary>
        /// Builds the queue of a flow for the enabled regions.
        /// </summary>
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>
    /// The keys of a region's feature settings.
    /// </summary>
    public static class MemoryRegionV4Features
    {
        /// <summary>
        /// The largest range, in bytes, the host hands over at once.
        /// </summary>
        public const string MaxSubRangeSize = "MaxSubRangeSize";
    }

    /// <summary>
    /// The device makers.
    /// </summary>
    public enum ManufacturerList
    {
        SiLab
    }

    /// <summary>
    /// How a configurable value is taken.
    /// </summary>
    public enum Pattern
    {
        ConRead
    }

    /// <summary>
    /// How a configurable value is shown.
    /// </summary>
    public enum ConfigurationPresentation
    {
        Hex4
    }

    /// <summary>
    /// Marks a driver property as a memory region of a core.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        /// <summary>
        /// Names the core.
        /// </summary>
        public MemoryRegionAttribute(string core)
        {
        }
    }

    /// <summary>
    /// Marks a driver property as a value the user can configure.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        /// <summary>
        /// Names the value, how it is taken, what it is and how it is shown.
        /// </summary>
        public ConfigurableAttribute(string name, Pattern pattern, string description, ConfigurationPresentation presentation)
        {
        }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A memory region with its data operations.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        /// <summary>
        /// Creates the region.
        /// </summary>
        public MemoryRegionV4(string name, long size, int wordSize, int alignment, byte blankValue, long sliceSize,
            bool readOnly, long memoryMapOffset, IDictionary<string, string> features)
        {
            Name = name;
            Size = size;
            SliceSizeBytes = sliceSize;
            MemoryMapOffset = memoryMapOffset;
            Features = features;
        }

        /// <summary>
        /// The name the host shows.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The size in bytes.
        /// </summary>
        public long Size { get; }

        /// <summary>
        /// The slice size in bytes.
        /// </summary>
        public long SliceSizeBytes { get; }

        /// <summary>
        /// The region's start in the device address space.
        /// </summary>
        public long MemoryMapOffset { get; }

        /// <summary>
        /// The feature settings (see <see cref="MemoryRegionV4Features" />).
        /// </summary>
        public IDictionary<string, string> Features { get; }

        /// <summary>
        /// The data operations (program, read, verify).
        /// </summary>
        public List<IOperation> Operations { get; } = new List<IOperation>();

        /// <summary>
        /// The blank check operations.
        /// </summary>
        public List<IOperation> BlankCheckOperation { get; } = new List<IOperation>();
    }
}
