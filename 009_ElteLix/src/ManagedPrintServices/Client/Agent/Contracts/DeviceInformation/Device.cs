using System;
using System.Runtime.Serialization;
using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation
{
    /// <summary>
    /// Collected device record. ReadTime, IPAddress and MacAddress are required members. Other
    /// members are left out when they hold their default value, so null or unset fields do not
    /// appear in the output. FilteredReason has no DataMember and is never serialized, which means
    /// it only lives in memory during filtering.
    /// </summary>
    [DataContract]
    public class Device
    {
        /// <summary>
        /// Gets or sets the data and time when collected.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime ReadTime { get; set; }

        /// <summary>
        /// Gets and sets the device IP address.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string IPAddress { get; set; }

        /// <summary>
        /// Gets and sets the device MAC address.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string MacAddress { get; set; }

        #region CollectorProperties
        /// <summary>
        /// Gets or sets the device identifier.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Identifier { get; set; }

        /// <summary>
        /// Gets or sets the device checksum.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DeviceChecksum { get; set; }
        #endregion

        #region Asset properties
        /// <summary>
        /// Gets and sets the devices network hostname.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get; set; }

        /// <summary>
        /// Gets and sets the devices vendor.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Make { get; set; }

        /// <summary>
        /// Gets and sets the devices model.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Model { get; set; }

        /// <summary>
        /// Gets and sets the devices serial number.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets and sets the assigned asset number.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string AssetNumber { get; set; }

        /// <summary>
        /// Gets and sets the currently loaded firmware version.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Gets and sets the devices description, typically provided by the vendor.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DeviceDescription { get; set; }

        /// <summary>
        /// Gets and sets the system name.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SystemName { get; set; }

        /// <summary>
        /// Gets and sets the device system description which includes OS information.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SystemDescription { get; set; }

        /// <summary>
        /// Gets and sets the device location.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Location { get; set; }

        /// <summary>
        /// Gets and sets if the device supports color printing or not.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? ColorSupported { get; set; }

        /// <summary>
        /// Gets or sets the collection profile used to collection the collection data. 
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CollectionProfile { get; set; }

        /// <summary>
        /// Gets and sets if errors were encountered during data collection.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? ErrorsEncountered { get; set; }
        #endregion

        /// <summary>
        /// Gets or sets the SNMP settings to use for communication.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SnmpSettings SnmpSettings { get; set; }

        /// <summary>
        /// Gets or sets the collection of custom properties assigned during the last collection.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public CustomProperties CustomProperties { get; set; }

        /// <summary>
        /// Used to determine why a device was filtered out from the collection set.
        /// </summary>
        /// <remarks>
        /// This value is not stored on the server.
        /// </remarks>
        public DeviceFilteredReason? FilteredReason { get; set; }
    }
}
