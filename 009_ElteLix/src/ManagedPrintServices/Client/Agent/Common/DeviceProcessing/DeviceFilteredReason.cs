/*
 * Flag values naming why a device was filtered out of processing; each member is its own bit, so
 * one value can hold several reasons combined with bitwise OR.
 */
using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
	/// <summary>
	/// With [Flags], ToString names each set bit, e.g. InvalidIPAddress | DuplicateChecksum (0x2 |
	/// 0x8 = 0xA) prints as "InvalidIPAddress, DuplicateChecksum".
	/// </summary>
	[Flags]
	public enum DeviceFilteredReason
	{
		InvalidDevice = (1 << 0), // 0x00000001
		InvalidIPAddress = (1 << 1), // 0x00000002
		InvalidMacAddress = (1 << 2), // 0x00000004
		DuplicateChecksum = (1 << 3), // 0x00000008
		DuplicateIdentifier = (1 << 4), // 0x00000010
		DuplicateMacAddress = (1 << 5), // 0x00000020
		DuplicateIPAddress = (1 << 6), // 0x00000040
		UnchangedStatus = (1 << 7), // 0x00000080
		MissingModelDetails = (1 << 8), // 0x00000100
	}
}
