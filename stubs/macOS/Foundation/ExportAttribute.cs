// Stand-in for macOS Foundation's [Export]: the Objective-C selector a member answers to.
using System;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { }
	}
}
