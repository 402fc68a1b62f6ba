namespace ElteLix.SecurePullPrint.Localization.PrintScout
{
    /// <summary>
    /// Name of the desktop app shortcut.
    /// </summary>
    public static class DesktopApp_Shortcut
    {
        public const string Key = "PrintScout.DesktopApp_Shortcut";
        public const string DefaultText = "{DesktopAppName}";
    }
}
