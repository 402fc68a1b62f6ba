/*
 * Starts an uninstaller found under the configured install base path, with SILENT_UNINSTALL=1 in
 * its environment. Execute passes straight through, and any exception is logged and returned as
 * false.
 */
using System.IO;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.JobSender
{
	public class UninstallAction : IAction
    {
	    public string Name => "Uninstall";
	    
	    public bool Execute(object arg)
		{
			return UninstallPrintAgent(arg);
		}

        private bool UninstallPrintAgent(object arg)
		{
		    try
		    {
		        var uninstallApp = GetUninstallerPath();
		        Log.ReportInfo("[UninstallAction.UninstallPrintAgent] calling uninstaller '{0}'", uninstallApp);
		        // UseShellExecute must stay false, or the EnvironmentVariables entry cannot be
		        // applied when starting the process.
		        var psi = new System.Diagnostics.ProcessStartInfo(uninstallApp)
		        {
		            UseShellExecute = false,
		            EnvironmentVariables = { {"SILENT_UNINSTALL", "1"} }
		        };
		        System.Diagnostics.Process.Start(psi);
		        // True means only that the process started, since its exit is not awaited.
		        return true;
		    }
		    catch (System.Exception ex)
		    {
		        Log.ReportError("[UninstallAction.UninstallPrintAgent] Error:{0}", ex.Message);
		    }
		    return false;
		}

	    private string GetUninstallerPath()
        {
            // Points at the executable inside a macOS app bundle.
            return Path.Combine(LocalConfig.Current.BaseInstallPath, "PrintScout", "Uninstall.app/Contents/MacOS/applet");
        }
	}
}
