/*
 * Clears a job's desktop identity fields and login email, then walks its writable reference-type
 * properties by reflection to hash, null out or drop empty values according to the configured
 * protection fields. Trim(Job) clears the fixed fields first and only starts the reflective walk
 * when protection fields exist or empty-string trimming is on. TrimField applies the same rules to
 * one named value. Property paths are dotted names from the job root, such as "User.Name", matched
 * against protection fields by exact, case-insensitive comparison.
 */
using System;
using System.Linq;
using System.Reflection;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent
{
	sealed class JobTrimmer
	{
		public JobTrimmer(InformationProtection informationProtection, bool trimEmptyStrings)
		{
			// A null settings object or null field list becomes an empty list, so later code can
			// read Fields.Length without null checks; the Fields replacement happens on the passed
			// object itself.
			Protection = informationProtection ?? new InformationProtection();
			Protection.Fields = Protection.Fields ?? new ProtectionField[] { };
			TrimEmptyStrings = trimEmptyStrings;
		}

		private InformationProtection Protection { get; set; }

		private bool TrimEmptyStrings { get; set; }

		/// <summary>
		/// Paths ending with any of these suffixes keep their empty strings instead of being set to
		/// null.
		/// </summary>
		public static string[] TrimStringExclusions = new[] { "SNMP.SerialNumber2" };

		/// <summary>Trims and marks out sensitive data within the job.</summary>
		/// <param name="job"></param>
		public void Trim(Job job)
		{
			if (job != null)
			{
				job.OpenIdLoginEmail = null;
			}
			if (job?.User != null)
			{
				job.User.DesktopDomain = null;
				job.User.DesktopName = null;
				job.User.ActiveDirectoryStructure = null;
			}
			// The walk starts with an empty scope, so top-level properties get names without a
			// leading dot.
			if (Protection.Fields.Length > 0 || TrimEmptyStrings)
				Trim(job, "");
		}

		public string TrimField(string field, string value)
		{
			var result = value;
			var protectionType = GetProtectionType(field);
			switch (protectionType)
			{
				case ProtectionType.Hashed:
					// Only non-null values are hashed; null stays null.
					if (result != null)
						result = InformationProtectionHelper.Hash(value);
					break;
				case ProtectionType.Omitted:
					result = null;
					break;
				case ProtectionType.None:
					break;
			}
			// The non-null check means only the empty string "" qualifies: with trimming on, ""
			// for "Printer.Name" becomes null, while "" for a path ending in "SNMP.SerialNumber2"
			// stays "".
			if (TrimEmptyStrings && result != null && string.IsNullOrEmpty(result))
			{
				if ((TrimStringExclusions ?? new string[0]).All(exclusion => !field.EndsWith(exclusion)))
				{
					result = null;
				}
			}
			return result;
		}

		#region Helpers

		/// <summary>
		/// When several entries match the same name, the first one in the list wins.
		/// </summary>
		private ProtectionType GetProtectionType(string name)
		{
			// note: not doing wild card, regular expression, scope checking
			foreach (var protection in Protection.Fields)
				if (MatchFieldName(protection.Field, name))
					return protection.Type;
			return ProtectionType.None;
		}

		private bool MatchFieldName(string fieldName, string attributePath)
		{
			return string.Equals(fieldName, attributePath, StringComparison.OrdinalIgnoreCase);
		}

		private void Trim(object obj, string scope, int recursionTtl = 16)
		{
			// recursionTtl starts at 16 and drops by one per nested level, so deep or cyclic
			// object graphs stop after 16 levels.
			if (obj == null || recursionTtl == 0) return;

			var type = obj.GetType();
			var properties = type.GetProperties();

			foreach (var p in properties)
			{
				if (p.GetIndexParameters().Any()) continue;		// skip indexed properties
				if (!p.CanWrite) continue;						// skip read-only properties or non-public properties
				// Value types such as int or Guid are skipped; string passes because it is a
				// class.
				if (!p.PropertyType.IsClass) continue;          // for now, we care about reference types only

				// Scope "Printer" and property "Destination" give "Printer.Destination"; at the
				// root ".User" becomes "User".
				var pname = (scope + "." + p.Name).TrimStart('.');
				var v = p.GetValue(obj, null);
				var finalValue = v;

				if (Protection.Fields.Length > 0)
				{
					switch (GetProtectionType(pname))
					{
						case ProtectionType.None:
							break;
						case ProtectionType.Hashed:
							// A hashed non-string value is left unchanged, so the walk descends
							// into it below.
							if (v is string)
								finalValue = InformationProtectionHelper.Hash(v as string);
							Logger.LogVerbose("[JobTrimmer] hashed {0} in applying information protection", pname);
							break;
						case ProtectionType.Omitted:
							finalValue = null;
							Logger.LogVerbose("[JobTrimmer] omitted {0} in applying information protection", pname);
							break;
					}
				}
				if (TrimEmptyStrings && finalValue is string && string.IsNullOrEmpty(finalValue as string))
				{
					if ((TrimStringExclusions ?? new string[0]).All(exclusion => !pname.EndsWith(exclusion)))
					{
						finalValue = null;
						Logger.LogVerbose("[JobTrimmer] trimmed {0} which is all empty spaces.", pname);
					}
				}

				// This is a reference comparison; a replaced value is not walked further, and an
				// unchanged one is walked only when its declared type lives in an ElteLix
				// namespace.
				if (v != finalValue)
				{
					p.SetValue(obj, finalValue, null);
				}
				else
				{
					if (p.PropertyType.Namespace.StartsWith("ElteLix"))
					{
						Trim(v, pname, recursionTtl - 1);
					}
				}
			}
		}

		#endregion
	}
}
