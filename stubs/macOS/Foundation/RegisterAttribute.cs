// Stand-in for macOS Foundation's [Register]: the Objective-C class name a managed class is exposed as.
using System;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }

		internal string Name { get; private set; }
	}
}
