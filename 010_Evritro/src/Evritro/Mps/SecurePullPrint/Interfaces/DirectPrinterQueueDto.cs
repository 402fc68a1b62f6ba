/*
 * Data contracts for direct printer queues built on DirectPrinterDto, adding queue identity, IPP
 * and MAC addresses, driver and configuration ids and install settings. Two derived shapes add a
 * Status: DirectPrinterQueueForUIDto for display lists, paged with a total in
 * QueryDirectPrinterQueuesForUIResponse, and DirectPrinter, which also carries OS-side naming and
 * a configuration reset time. Each derived type has a static factory that copies every queue field
 * and the base printer fields it names from a plain DTO, and starts Status at NotInstalled.
 * PortSpec is a separate value that holds either a network address or a port name and refuses
 * reads of the other kind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ElteLix.SecurePullPrint.Core;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    [DataContract]
    public class DirectPrinterQueueDto : DirectPrinterDto
    {
        [DataMember]
        public Guid AssetGuid { get; set; }

        [DataMember]
        public Guid QueueId { get; set; }

        [DataMember]
        public DirectPrinterQueueType QueueType { get; set; }

        [DataMember]
        public string QueueName { get; set; }

        [DataMember]
        public bool AutoInstall { get; set; }

        [DataMember]
        public string IppUrl { get; set; }

        [DataMember]
        public string MacAddress { get; set; }

        [DataMember]
        public Guid? DriverId { get; set; }

        [DataMember]
        public Guid? ConfigurationId { get; set; }

        [DataMember]
        public string IppQueueConfiguration { get; set; }

        [DataMember]
        public int? ApplyConfigIntervalMinutes { get; set; }

        [DataMember]
        public bool UseSecurePrintServicePort { get; set; }
    }

    [DataContract]
    public class DirectPrinterQueueForUIDto : DirectPrinterQueueDto
    {
        /// <summary>
        /// Json.NET writes this enum as its name rather than its number; the attribute has no
        /// effect on the data contract serializer.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public DirectPrinterQueueStatus Status { get; set; }

        /// <summary>
        /// A null dto throws NullReferenceException on the first member read. A member added to
        /// DirectPrinterQueueDto or its base must be added here and in DirectPrinter's factory, or
        /// the copy silently drops it.
        /// </summary>
        public static DirectPrinterQueueForUIDto FromDirectPrinterQueueDto(DirectPrinterQueueDto dto)
        {
            return new DirectPrinterQueueForUIDto
            {
                AssetGuid = dto.AssetGuid,
                Name = dto.Name,
                HostName = dto.HostName,
                Uri = dto.Uri,
                Description = dto.Description,
                MakeAndModel = dto.MakeAndModel,
                IpAddress = dto.IpAddress,
                IsWfh = dto.IsWfh,
                QueueId = dto.QueueId,
                QueueType = dto.QueueType,
                QueueName = dto.QueueName,
                IppUrl = dto.IppUrl,
                MacAddress = dto.MacAddress,
                DriverId = dto.DriverId,
                ConfigurationId = dto.ConfigurationId,
                AutoInstall = dto.AutoInstall,
                IppQueueConfiguration = dto.IppQueueConfiguration,
                ApplyConfigIntervalMinutes = dto.ApplyConfigIntervalMinutes,
                UseSecurePrintServicePort = dto.UseSecurePrintServicePort,
                Status = DirectPrinterQueueStatus.NotInstalled
            };
        }
    }

    /// <summary>
    /// Has no DataContract attribute; Total is set on its own and is not derived from Queues.
    /// </summary>
    public class QueryDirectPrinterQueuesForUIResponse
    {
        public IEnumerable<DirectPrinterQueueForUIDto> Queues { get; set; }

        public int Total { get; set; }
    }

    [DataContract]
    public class DirectPrinter : DirectPrinterQueueDto
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string OsQueueName { get; set; }

        [DataMember]
        public bool? CreatedByUser { get; set; }

        /// <summary>
        /// A separate nullable Status, since DirectPrinter derives from the queue DTO and not from
        /// the UI type; null means no status was set, and Json.NET writes null as null.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public DirectPrinterQueueStatus? Status { get; set; }

        /// <summary>
        /// For example, a queue named Lobby prints as its Guid followed by " = Lobby".
        /// </summary>
        public override string ToString()
        {
            return $"{QueueId} = {QueueName}";
        }

        /// <summary>
        /// Not nullable and not set by the factory below, so a copied printer holds
        /// DateTime.MinValue until assigned.
        /// </summary>
        [DataMember]
        public DateTime ConfigurationLastResetTime { get; set; }

        /// <summary>
        /// Same copy as the UI factory, including the fixed NotInstalled status; OS naming,
        /// CreatedByUser and the reset time keep their defaults.
        /// </summary>
        public static DirectPrinter FromDirectPrinterQueueDto(DirectPrinterQueueDto dto)
        {
            return new DirectPrinter
            {
                AssetGuid = dto.AssetGuid,
                Name = dto.Name,
                HostName = dto.HostName,
                Uri = dto.Uri,
                Description = dto.Description,
                MakeAndModel = dto.MakeAndModel,
                IpAddress = dto.IpAddress,
                IsWfh = dto.IsWfh,
                QueueId = dto.QueueId,
                QueueType = dto.QueueType,
                QueueName = dto.QueueName,
                AutoInstall = dto.AutoInstall,
                IppUrl = dto.IppUrl,
                MacAddress = dto.MacAddress,
                DriverId = dto.DriverId,
                ConfigurationId = dto.ConfigurationId,
                IppQueueConfiguration = dto.IppQueueConfiguration,
                ApplyConfigIntervalMinutes = dto.ApplyConfigIntervalMinutes,
                UseSecurePrintServicePort = dto.UseSecurePrintServicePort,
                Status = DirectPrinterQueueStatus.NotInstalled
            };
        }
    }

    public class PortSpec
    {
        public PortSpec(string value, bool isPortName)
        {
            // A null value throws at once; an empty string is accepted.
            Value = value ?? throw new ArgumentNullException(nameof(value));
            IsPortName = isPortName;
        }

        public string Value { get; }

        public bool IsPortName { get; }

        /// <summary>
        /// Reading the address of a port-name spec throws InvalidOperationException, so callers
        /// check IsPortName first.
        /// </summary>
        public string NetworkAddress { get => IsPortName ? throw new InvalidOperationException("PortSpec is 'PortName'") : Value; }

        public string PortName { get => IsPortName ? Value : throw new InvalidOperationException("PortSpec is 'NetworkAddress'"); }

        public override string ToString() => (IsPortName ? "PortName" : "NetworkAddress") + "=" + Value;

        /// <summary>
        /// Any string assigned where a PortSpec is expected becomes a network address, never a port
        /// name; a null string throws ArgumentNullException through the constructor.
        /// </summary>
        public static implicit operator PortSpec(string networkAddress) => new PortSpec(networkAddress, false);
    }
}
