// Stand-in for the printing SDK that the program and its plug-in import as Neodynamic.SDK.Printing:
// outside code that cannot be had here. Only the members that they call, written from those calls.
// A printer is a device, so here a printer is a file: what a job sends to printer P is appended to the file named P.
// No licence is checked and no key is made: LicenseOwner and LicenseKey are kept as they are set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Neodynamic.SDK.Printing
{
    public enum PrintOrientation { Portrait, Landscape }

    public class PrinterSettings
    {
        public string PrinterName { get; set; }
    }

    public class FingerprintSettings
    {
        public bool DisableRun { get; set; }
    }

    public class ThermalLabel
    {
        public static string LicenseOwner { get; set; }

        public static string LicenseKey { get; set; }

        public object DataSource { get; set; }

        /// <summary>The label's own text: this stand-in's only member of its own, since a printer needs something to print.</summary>
        public string Text { get; set; }
    }

    /// <summary>A print job, read from its JSON text: an object whose names are this class's properties.</summary>
    public class WebPrintJob
    {
        public bool ShowPrintDialog { get; set; }
        public PrinterSettings PrinterSettings { get; set; }
        public int Copies { get; set; } = 1;
        public PrintOrientation PrintOrientation { get; set; }
        public int Replicates { get; set; } = 1;
        public string RawPrinterCommands { get; set; }
        public string[] PrintFiles { get; set; }
        public bool CommandsOptimizationEnabled { get; set; }
        public bool Duplex { get; set; }
        public FingerprintSettings FingerprintSettings { get; set; } = new FingerprintSettings();
        public double MarginLeft { get; set; }
        public double MarginTop { get; set; }
        public string LicenseOwner { get; set; }
        public string LicenseKey { get; set; }
        public List<ThermalLabel> ThermalLabelGroup { get; set; } = new List<ThermalLabel>();
        public ThermalLabel ThermalLabel { get; set; }

        public void CreateFromString(string text)
        {
            Json.Populate(text, this);
        }
    }

    /// <summary>A group of print jobs: {"WebPrintJobGroup":[job, job, ...]}.</summary>
    public class WebPrintJobGroup
    {
        [JsonProperty("WebPrintJobGroup")]
        public List<WebPrintJob> PrintJobs { get; set; } = new List<WebPrintJob>();

        public void CreateFromString(string text)
        {
            Json.Populate(text, this);
        }
    }

    static class Json
    {
        /// <summary>Fills target from text; a text that is not such an object, or that names a member it lacks, throws.</summary>
        public static void Populate(string text, object target)
        {
            JsonConvert.PopulateObject(text, target, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
        }
    }

    public static class PrintUtils
    {
        public static PrinterSettings PrinterSettings { get; set; }

        /// <summary>Sends the raw printer commands as they are.</summary>
        public static void ExecuteCommand(string commands)
        {
            File.AppendAllText(PrinterSettings.PrinterName, commands);
        }
    }

    public class WindowsPrintJob : IDisposable
    {
        public PrinterSettings PrinterSettings { get; set; }
        public PrintOrientation PrintOrientation { get; set; }
        public int Copies { get; set; } = 1;
        public int Replicates { get; set; } = 1;
        public bool CommandsOptimizationEnabled { get; set; }
        public bool Duplex { get; set; }
        public FingerprintSettings FingerprintSettings { get; } = new FingerprintSettings();
        public double MarginLeft { get; set; }
        public double MarginTop { get; set; }

        /// <summary>Sends each file's bytes, once a copy.</summary>
        public void PrintFiles(string[] files)
        {
            using (FileStream printer = new FileStream(PrinterSettings.PrinterName, FileMode.Append))
            {
                foreach (string file in files)
                {
                    byte[] data = File.ReadAllBytes(file);
                    for (int copy = 0; copy < Copies; copy++)
                        printer.Write(data, 0, data.Length);
                }
            }
        }

        public void Print(ThermalLabel label)
        {
            Send("Print", label);
        }

        public void PrintAsGraphic(ThermalLabel label)
        {
            Send("PrintAsGraphic", label);
        }

        /// <summary>Sends a plain-text block: the call and the values it prints with, the label's text, then its DataSource records.</summary>
        private void Send(string call, ThermalLabel label)
        {
            string block = string.Format(CultureInfo.InvariantCulture,
                "{0} Copies={1} Replicates={2} PrintOrientation={3} CommandsOptimizationEnabled={4} Duplex={5} FingerprintSettings.DisableRun={6} MarginLeft={7} MarginTop={8}\n{9}\n",
                call, Copies, Replicates, PrintOrientation, CommandsOptimizationEnabled, Duplex, FingerprintSettings.DisableRun, MarginLeft, MarginTop, label.Text);
            if (label.DataSource is IEnumerable records)
                foreach (object record in records)
                    block += JsonConvert.SerializeObject(record) + "\n";
            File.AppendAllText(PrinterSettings.PrinterName, block);
        }

        public void Dispose()
        {
        }
    }
}
