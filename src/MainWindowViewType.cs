namespace Wonderboom_FW_update
{
    /// <summary>
    /// The page that MainWindow shows; the scanner comes first.
    /// </summary>
    public enum MainWindowViewType
    {
        ScannerView,
        DeviceView,
        AboutView
    }
}
