using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// Renders template print data, either through a secure pull-print queue or to raw print data.
	/// </summary>
	public interface IRenderer
	{
		string Branding { get; }
		string SharedTemplateVersion { get; }
		void PrintToSppQueue(string sppQueueName, TemplatePrintData data, string documentName);
		/// <summary>
		/// Returns null when the template cannot be rendered to raw data.
		/// </summary>
		byte[] RenderToRaw(TemplatePrintData data);
		bool TemplateExists(string template);
		void UpdateTemplateOverrides(string zipFileToCopy);
	}
}
