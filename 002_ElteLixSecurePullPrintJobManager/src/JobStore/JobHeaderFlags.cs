namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// The coding flags held in the header of a v3 stored job, plus whether it carries meta-data.
	/// </summary>
	public class JobHeaderFlags : CodingFlags
	{
		private const byte EncryptedBit = 1;
		private const byte UseAes256Bit = 2;
		private const byte HasMetaDataBit = 4;

		public bool HasMetaData { get; set; }

		internal byte ToByte()
		{
			return (byte)((Encrypted ? EncryptedBit : 0) | (UseAes256 ? UseAes256Bit : 0) | (HasMetaData ? HasMetaDataBit : 0));
		}

		internal static JobHeaderFlags FromByte(byte value)
		{
			return new JobHeaderFlags
			{
				Encrypted = (value & EncryptedBit) != 0,
				UseAes256 = (value & UseAes256Bit) != 0,
				HasMetaData = (value & HasMetaDataBit) != 0
			};
		}
	}
}
