namespace AlgoSiuEFx32
{
    /// <summary>
    /// The identity strings of a device: unique id, EUI48 and EUI64.
    /// </summary>
    public class DeviceIdentityStrings<T1, T2, T3>
    {
        /// <summary>
        /// Holds the three identity strings.
        /// </summary>
        public DeviceIdentityStrings(T1 uniqueId, T2 eui48, T3 eui64)
        {
            // Values are stored as passed, with no check, so a null identity string is kept as is.
            UniqueId = uniqueId;
            Eui48 = eui48;
            Eui64 = eui64;
        }

        /// <summary>
        /// The unique id.
        /// </summary>
        public T1 UniqueId { get; }

        /// <summary>
        /// The EUI48.
        /// </summary>
        public T2 Eui48 { get; }

        /// <summary>
        /// The EUI64.
        /// </summary>
        public T3 Eui64 { get; }
    }

    /// <summary>
    /// The device information the host stores: a format version and its data.
    /// </summary>
    public class DeviceInfoEnvelope<T1, T2>
    {
        /// <summary>
        /// Wraps the device information with its format version.
        /// </summary>
        public DeviceInfoEnvelope(T1 version, T2 data)
        {
            // Nothing here checks that Data matches Version; readers must interpret Data by the
            // Version stored with it.
            Version = version;
            Data = data;
        }

        /// <summary>
        /// The format version.
        /// </summary>
        public T1 Version { get; }

        /// <summary>
        /// The device information.
        /// </summary>
        public T2 Data { get; }
    }
}
