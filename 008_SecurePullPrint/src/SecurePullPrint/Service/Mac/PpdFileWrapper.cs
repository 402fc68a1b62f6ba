/*
 * Forwards save, default-setting, line deletion and UI-block lookup to the held PpdFile; while
 * PpdFile is null each call does nothing and GetUiBlock returns null.
 */
namespace SecurePullPrint.Service.Mac
{
	using System;
	using Evritro.Mps.PpdParser;

	public class PpdFileWrapper
	{
		public PpdFile PpdFile { get; set; }

		public virtual void Save(string path)
		{
			PpdFile?.Save(path);
		}

		public virtual void SetDefault(string featureName, string value)
		{
			PpdFile?.SetDefault(featureName, value);
		}

		public virtual void DeleteLines(Func<IPpdLine, bool> predicate)
		{
			PpdFile?.DeleteLines(predicate);
		}

		public virtual PpdUiBlock GetUiBlock(string featureName)
		{
			return PpdFile?.GetUiBlock(featureName);
		}
	}
}
