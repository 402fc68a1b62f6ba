namespace ElteLix.SecurePullPrint.Localization.PrintScout
{
    /// <summary>
    /// Comment of the setup guide shortcut.
    /// </summary>
    public static class SetupGuide_ShortCut
    {
        public const string Key = "PrintScout.SetupGuide_ShortCut";
        public const string DefaultText = "Set up {Company} {Feature}";
    }
}
