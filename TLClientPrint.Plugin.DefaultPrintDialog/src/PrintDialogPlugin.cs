/*
 * Shows a printer settings dialog and, when the user confirms with OK, copies the dialog's choices
 * into this object's properties and returns its PrinterSettings. Otherwise it returns null.
 */
using System.Windows.Forms;
using TLClientPrintPlugin;
using Neodynamic.SDK.Printing;

namespace TLClientPrint.Plugin.DefaultPrintDialog
{
    public class PrintDialogPlugin : IPluginPrinterSettings
    {
        /// <summary>
        /// One dialog instance, created with this object, is reused by every call.
        /// </summary>
        private PrinterSettingsDialog psd = new PrinterSettingsDialog();

        public int Copies { get; set; }

        public PrintOrientation PrintOrientation { get; set; }

        public int Replicates { get; set; }

        public bool CommandsOptimizationEnabled { get; set; }

        public FingerprintSettings FingerprintSettings { get; set; }

        public double MarginLeft { get; set; }

        public double MarginTop { get; set; }

        public bool Duplex { get; set; }

        public PrinterSettings CreatePrinterSettings()
        {

            if (psd.ShowDialog() == DialogResult.OK)
            {
                Copies = psd.Copies;
                PrintOrientation = psd.PrintOrientation;
                Replicates = psd.Replicates;
                CommandsOptimizationEnabled = psd.CommandsOptimizationEnabled;
                // Fresh default instance; nothing is read from the dialog here.
                FingerprintSettings = new FingerprintSettings();
                MarginLeft = psd.MarginLeft;
                MarginTop = psd.MarginTop;
                Duplex = psd.Duplex;
                
                return psd.PrinterSettings;
            }
                
            // Any result other than OK leaves the properties at their earlier values.
            return null;
        }
    }
}
