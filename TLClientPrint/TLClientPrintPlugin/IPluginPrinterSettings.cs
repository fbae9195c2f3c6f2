using Neodynamic.SDK.Printing;

namespace TLClientPrintPlugin
{
    /// <summary>
    /// A print-dialog plug-in: Program loads the first class that implements it from the DLLs beside its exe.
    /// </summary>
    public interface IPluginPrinterSettings
    {
        /// <summary>
        /// Shows the dialog; the printer settings chosen there, or null when the user cancelled.
        /// </summary>
        PrinterSettings CreatePrinterSettings();

        int Copies { get; }

        PrintOrientation PrintOrientation { get; }

        int Replicates { get; }
    }
}
