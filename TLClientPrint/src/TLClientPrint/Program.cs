/*
 * Launched with a single tlprint: argument, the program downloads a print job over HTTP and prints
 * it through the printing SDK, keeping proxy and credential options in a per-user INI file. The
 * static constructor runs first: it fixes the INI path and loads at most one printer-settings
 * plugin from DLLs beside the executable. Main stamps the version into the INI, stores any proxy
 * or credential options found in the argument, then passes the protocol part to
 * ProcessWebPrintJob. That method reads the proxy settings back, fetches the body with ReadFully,
 * parses one job or a group, and routes each job to raw, file or label printing. Every INI access
 * goes through CheckIniFile, which creates a template file on first use.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using Neodynamic.SDK.Printing;

namespace TLClientPrint
{
    static class Program
    {
        /// <summary>
        /// Option markers keep their leading dash, but Main compares parts split on '-', so it
        /// matches these with the dash removed and skips Length - 1 characters to reach the value.
        /// </summary>
        private const string PROTOCOL_NAME = "tlprint:";
        private const string PROXY_URI = "-proxyUri:";
        private const string PROXY_PORT = "-proxyPort:";

        private const string CRED_USER = "-credUserName:";
        private const string CRED_PASS = "-credPassword:";
        private const string CRED_DOMAIN = "-credDomain:";

        /// <summary>
        /// Both fields start as the bare file name; the static constructor replaces the directory
        /// and then prefixes FILE_INI with it, giving a full path under the roaming
        /// application-data folder.
        /// </summary>
        private static string APP_DATA_DIR = "TLClientPrint.ini";
        private static string FILE_INI = "TLClientPrint.ini";

        private static string MAJOR_VERSION = "10.0";
        private static string FULL_VERSION = "10.0.21.122";

        /// <summary>
        /// Stays null when no plugin DLL yields a matching type; ProcessWebPrintJob then fails any
        /// job that asks for a print dialog.
        /// </summary>
        private static TLClientPrintPlugin.IPluginPrinterSettings _printerSettingsPlugin = null;

        /// <summary>
        /// Reads one key from an INI section; ReadINISetting passes a 255-character buffer, so at
        /// most 254 characters come back.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool WritePrivateProfileString(
          string lpAppName,
          string lpKeyName,
          string lpString,
          string lpFileName);


        static Program()
        {
            try
            {
                APP_DATA_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Neodynamic\\TLClientPrint\\" + MAJOR_VERSION;
                // Must run after APP_DATA_DIR is set and only once, because it appends to the
                // current FILE_INI value; running inside the static constructor gives both.
                FILE_INI = APP_DATA_DIR + "\\" + FILE_INI;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The scan stops at the first matching type, and a DLL that fails to load or
                // reflect is skipped by the empty catch so later candidates are still tried.
                bool pluginFound = false;
                string[] dllFiles = Directory.GetFiles(Application.StartupPath, "*.dll");
                foreach (string dllFile in dllFiles)
                {
                    try
                    {
                        // Only files whose path contains the plugin prefix are loaded; other DLLs
                        // in the startup folder are not touched.
                        if (dllFile.Contains("TLClientPrint.Plugin.") && dllFile.EndsWith(".dll"))
                        {
                            Assembly assemblyFile = Assembly.LoadFile(dllFile);

                            foreach (Type type in assemblyFile.GetTypes())
                            {
                                // The interface is matched by simple name, the type is created
                                // through its parameterless constructor and cast to the plugin
                                // interface; if that cast throws, the inner catch swallows it and
                                // the next DLL is tried.
                                if (type.GetInterface("IPluginPrinterSettings") != null)
                                {
                                    _printerSettingsPlugin = (TLClientPrintPlugin.IPluginPrinterSettings)Activator.CreateInstance(type);
                                    pluginFound = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    if (pluginFound)
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorForm frm = new ErrorForm();
                frm.SetText(ex.Message + "\n\n" + ex.StackTrace);
                frm.ShowDialog();
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            string appVersion = FULL_VERSION;

            // Both branches leave AppVersion equal to FULL_VERSION; the comparison only avoids
            // rewriting an unchanged value. This first read also creates the INI file and its
            // folder when missing.
            if (String.IsNullOrEmpty(ReadINISetting(FILE_INI, "Settings", "AppVersion")))
            {
                WriteINISetting(FILE_INI, "Settings", "AppVersion", appVersion);
            }
            else
            {
                if (appVersion != ReadINISetting(FILE_INI, "Settings", "AppVersion"))
                {
                    WriteINISetting(FILE_INI, "Settings", "AppVersion", appVersion);
                }
            }


            // Any other argument count does nothing beyond the version stamp.
            if (args.Length == 1)
            {
                string webPrintJobArg = null;
                string[] argsParts = args[0].Split(new char[] { '-' });

                foreach (string arg in argsParts)
                {
                    if (arg.StartsWith(PROTOCOL_NAME) && arg.Length > PROTOCOL_NAME.Length)
                        webPrintJobArg = args[0].Split(new string[] { PROXY_URI, PROXY_PORT, CRED_USER, CRED_PASS, CRED_DOMAIN }, StringSplitOptions.None)[0];
                    else if (arg.StartsWith(PROXY_URI.Replace("-", "")))
                    {
                        WriteINISetting(FILE_INI, "Settings", "WebProxyUri", arg.Trim().Substring(PROXY_URI.Length - 1));
                    }
                    else if (arg.StartsWith(PROXY_PORT.Replace("-", "")))
                    {
                        WriteINISetting(FILE_INI, "Settings", "WebProxyPort", arg.Trim().Substring(PROXY_PORT.Length - 1));
                    }
                    else if (arg.StartsWith(CRED_USER.Replace("-", "")))
                    {
                        WriteINISetting(FILE_INI, "Settings", "NetworkCredentialUserName", arg.Trim().Substring(CRED_USER.Length - 1));
                    }
                    else if (arg.StartsWith(CRED_PASS.Replace("-", "")))
                    {
                        WriteINISetting(FILE_INI, "Settings", "NetworkCredentialPassword", arg.Trim().Substring(CRED_PASS.Length - 1));
                    }
                    else if (arg.StartsWith(CRED_DOMAIN.Replace("-", "")))
                    {
                        WriteINISetting(FILE_INI, "Settings", "NetworkCredentialDomain", arg.Trim().Substring(CRED_DOMAIN.Length - 1));
                    }
                }

                // Options are written before the job runs, so a proxy given in the same argument
                // already applies to this download.
                if (webPrintJobArg != null)
                    ProcessWebPrintJob(webPrintJobArg);
            }
        }


        /// <summary>
        /// Any failure, such as a non-numeric port in int.Parse or a URL that does not produce an
        /// HttpWebRequest for the casts, lands in the final catch and is shown in ErrorForm;
        /// because that catch sits outside the job loop, one failing job stops the rest of a group.
        /// </summary>
        private static void ProcessWebPrintJob(string s)
        {
            try
            {
                if (!s.StartsWith(PROTOCOL_NAME))
                    return;

                string url = s.Replace(PROTOCOL_NAME, "").Trim();

                if (String.IsNullOrEmpty(url))
                    return;


                WebRequest webReq = WebRequest.Create(url);
                ((HttpWebRequest)webReq).AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                ((HttpWebRequest)webReq).UserAgent = "TLClientPrint (" + FULL_VERSION + ") - Part of ThermalLabel SDK " + MAJOR_VERSION + " for .NET";
                ((HttpWebRequest)webReq).KeepAlive = true;

                // A proxy is set only when WebProxyUri is non-empty, otherwise the request keeps
                // its default proxy. The port is optional, and credentials are attached only when
                // a user name is stored, using the domain overload when a domain is stored too.
                if (!string.IsNullOrEmpty(ReadINISetting(FILE_INI, "Settings", "WebProxyUri")))
                {
                    WebProxy proxy = null;

                    if (string.IsNullOrEmpty(ReadINISetting(FILE_INI, "Settings", "WebProxyPort")))
                        proxy = new WebProxy(ReadINISetting(FILE_INI, "Settings", "WebProxyUri"));
                    else
                        proxy = new WebProxy(ReadINISetting(FILE_INI, "Settings", "WebProxyUri"), int.Parse(ReadINISetting(FILE_INI, "Settings", "WebProxyPort")));

                    if (!string.IsNullOrEmpty(ReadINISetting(FILE_INI, "Settings", "NetworkCredentialUserName")))
                    {
                        if (!string.IsNullOrEmpty(ReadINISetting(FILE_INI, "Settings", "NetworkCredentialDomain")))
                        {
                            proxy.Credentials = new NetworkCredential(ReadINISetting(FILE_INI, "Settings", "NetworkCredentialUserName"), ReadINISetting(FILE_INI, "Settings", "NetworkCredentialPassword"), ReadINISetting(FILE_INI, "Settings", "NetworkCredentialDomain"));
                        }
                        else
                        {
                            proxy.Credentials = new NetworkCredential(ReadINISetting(FILE_INI, "Settings", "NetworkCredentialUserName"), ReadINISetting(FILE_INI, "Settings", "NetworkCredentialPassword"));
                        }
                    }

                    webReq.Proxy = proxy;
                }

                string webPrintJobString;
                // ReadFully gets 0 as the initial length, so it starts with a 32 KB buffer; the
                // bytes are decoded as UTF-8.
                using (WebResponse response = webReq.GetResponse())
                    webPrintJobString = Encoding.UTF8.GetString(ReadFully(response.GetResponseStream(), 0));

                if (String.IsNullOrEmpty(webPrintJobString))
                    throw new Exception("Could not get print job from " + url + "\n\nWebPrintJob is null or empty.");

                List<WebPrintJob> webPrintJobs = new List<WebPrintJob>();

                // A "WPJG" prefix marks a serialized job group and anything else is parsed as one
                // job; both paths fill the same list walked below.
                if (webPrintJobString.StartsWith("WPJG"))
                {
                    WebPrintJobGroup webPrintJobGroup = new WebPrintJobGroup();
                    webPrintJobGroup.CreateFromString(webPrintJobString);

                    webPrintJobs = webPrintJobGroup.PrintJobs;
                }
                else
                {
                    WebPrintJob webPrintJob = new WebPrintJob();
                    webPrintJob.CreateFromString(webPrintJobString);

                    webPrintJobs.Add(webPrintJob);
                }

                foreach (WebPrintJob wpj in webPrintJobs)
                {
                    //check if user wants to show Print Dialog before actual printing
                    if (wpj.ShowPrintDialog)
                    {
                        //make sure the plugin was found
                        if (_printerSettingsPlugin == null)
                            throw new Exception("There is no PrintDialog plugin to display.");

                        //if the user clicked Cancel in PrintDialog, just ignore this print job and go to the next one
                        PrinterSettings ps = _printerSettingsPlugin.CreatePrinterSettings();
                        if (ps == null)
                            continue; // goes to the next printjob, if any
                        else
                        {
                            //initialize wpj with print dialog settings set by the user
                            wpj.PrinterSettings = ps;
                            // Copies and PrintOrientation are read from the plugin after
                            // CreatePrinterSettings returns, so they carry the values chosen in
                            // that dialog.
                            wpj.Copies = _printerSettingsPlugin.Copies;
                            wpj.PrintOrientation = _printerSettingsPlugin.PrintOrientation;
                        }
                    }

                    // Content is picked in fixed order: raw commands win over files, files over
                    // labels, and only the last branch uses label content and license values.
                    if (wpj.RawPrinterCommands != null && wpj.RawPrinterCommands.Length > 0)
                    {
                        //Raw printer utils to send raw commands directly to printer
                        PrintUtils.PrinterSettings = wpj.PrinterSettings;
                        // PrintUtils settings are static and set just before each ExecuteCommand,
                        // so every raw job goes to its own printer rather than the previous job's.
                        PrintUtils.ExecuteCommand(wpj.RawPrinterCommands);
                    }
                    else if (wpj.PrintFiles != null && wpj.PrintFiles.Length > 0)
                    {
                        //Print the specified files (pdf, doc, xls, ppt, txt, rtf, etc) using their own application
                        using (WindowsPrintJob wPrintJob = new WindowsPrintJob())
                        {
                            // The WindowsPrintJob is created and disposed per job, so settings
                            // never carry from one job to the next.
                            wPrintJob.PrinterSettings = wpj.PrinterSettings;
                            wPrintJob.PrintOrientation = wpj.PrintOrientation;
                            wPrintJob.Copies = wpj.Copies;
                            wPrintJob.Replicates = wpj.Replicates;

                            wPrintJob.PrintFiles(wpj.PrintFiles);
                        }
                    }
                    else
                    {
                        using (WindowsPrintJob wPrintJob = new WindowsPrintJob())
                        {
                            wPrintJob.PrinterSettings = wpj.PrinterSettings;
                            wPrintJob.PrintOrientation = wpj.PrintOrientation;
                            wPrintJob.Copies = wpj.Copies;
                            wPrintJob.Replicates = wpj.Replicates;

                            // License values are static on ThermalLabel and reassigned for every
                            // label job before printing.
                            ThermalLabel.LicenseOwner = wpj.LicenseOwner;
                            ThermalLabel.LicenseKey = wpj.LicenseKey;

                            // A printer name starting with "PrintAsGraphics" selects graphic
                            // rendering and the marker is removed, so "PrintAsGraphicsOffice"
                            // prints to "Office" through PrintAsGraphic while other names use
                            // Print.
                            bool bPrintAsGraphics = wPrintJob.PrinterSettings.PrinterName.StartsWith("PrintAsGraphics");

                            if (bPrintAsGraphics)
                                wPrintJob.PrinterSettings.PrinterName = wPrintJob.PrinterSettings.PrinterName.Replace("PrintAsGraphics", "");


                            if (bPrintAsGraphics)
                            {
                                // A non-empty ThermalLabelGroup takes precedence and ThermalLabel
                                // is ignored. Each label resets Replicates because an earlier
                                // label with a data source may have replaced it; with Copies 3 and
                                // Replicates 2, a bound label prints with 3 and the next unbound
                                // one with 2.
                                if (wpj.ThermalLabelGroup.Count > 0)
                                {
                                    foreach (ThermalLabel tl in wpj.ThermalLabelGroup)
                                    {
                                        //overwrite PrintJob's Replicates with the Copies when the ThermalLabel has datasource because anyway, it will print the records in the datasource  
                                        if (tl.DataSource != null)
                                            wPrintJob.Replicates = wPrintJob.Copies;
                                        else
                                            wPrintJob.Replicates = wpj.Replicates;

                                        wPrintJob.PrintAsGraphic(tl);
                                    }
                                }
                                else
                                {
                                    //overwrite PrintJob's Replicates with the Copies when the ThermalLabel has datasource because anyway, it will print the records in the datasource  
                                    if (wpj.ThermalLabel.DataSource != null)
                                        wPrintJob.Replicates = wPrintJob.Copies;

                                    // No reset is needed for a single label, since Replicates was
                                    // already copied from the job at the top of this block.
                                    wPrintJob.PrintAsGraphic(wpj.ThermalLabel);
                                }
                            }
                            else
                            {
                                // Same group-before-single rule and Replicates handling as the
                                // graphic branch, but labels go through Print.
                                if (wpj.ThermalLabelGroup.Count > 0)
                                {
                                    foreach (ThermalLabel tl in wpj.ThermalLabelGroup)
                                    {
                                        //overwrite PrintJob's Replicates with the Copies when the ThermalLabel has datasource because anyway, it will print the records in the datasource  
                                        if (tl.DataSource != null)
                                            wPrintJob.Replicates = wPrintJob.Copies;
                                        else
                                            wPrintJob.Replicates = wpj.Replicates;

                                        wPrintJob.Print(tl);
                                    }
                                }
                                else
                                {
                                    //overwrite PrintJob's Replicates with the Copies when the ThermalLabel has datasource because anyway, it will print the records in the datasource  
                                    if (wpj.ThermalLabel.DataSource != null)
                                        wPrintJob.Replicates = wPrintJob.Copies;

                                    wPrintJob.Print(wpj.ThermalLabel);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorForm frm = new ErrorForm();
                frm.SetText(ex.Message + "\n\n" + ex.StackTrace);
                frm.ShowDialog();
            }
        }


        /// <summary>
        /// Reads a stream to its end into an array of exactly the bytes read, starting at
        /// initialLength and doubling whenever the buffer fills.
        /// </summary>
        private static byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just  
            // use 32K.  
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            // Each Read fills the free tail of the buffer; a zero return means end of stream.
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's  
                // any more information  
                if (read == buffer.Length)
                {
                    // A full buffer is probed with one ReadByte to tell end of stream from more
                    // data; e.g. a 40000-byte body fills 32768, the probe succeeds, the buffer
                    // grows to 65536 with read at 32769, the remaining 7231 bytes arrive and the
                    // result is trimmed to 40000.
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done  
                    if (nextByte == -1)
                    {
                        // When the data fills the buffer exactly, the buffer already has the right
                        // size and is returned without copying.
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just  
                    // read, and continue  
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.  
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        /// <summary>
        /// Writes a [Settings] template with every known key empty, creating the folder first, only
        /// when the file is missing; an existing file is never rewritten. Because every read and
        /// write calls this, a file deleted between calls is recreated.
        /// </summary>
        private static void CheckIniFile()
        {
            if (!File.Exists(FILE_INI))
            {
                StringBuilder data = new StringBuilder();

                data.Append("[Settings]");
                data.Append(Environment.NewLine);
                data.Append("WebProxyUri=");
                data.Append(Environment.NewLine);
                data.Append("WebProxyPort=");
                data.Append(Environment.NewLine);
                data.Append("NetworkCredentialUserName=");
                data.Append(Environment.NewLine);
                data.Append("NetworkCredentialPassword=");
                data.Append(Environment.NewLine);
                data.Append("NetworkCredentialDomain=");
                data.Append(Environment.NewLine);
                data.Append("AppVersion=");

                string dir = Path.GetDirectoryName(FILE_INI);

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(FILE_INI, data.ToString());
            }
        }

        private static string ReadINISetting(string iniFilePath, string section, string key)
        {
            CheckIniFile();

            // A missing key returns the empty default, which callers treat as not set; longer
            // values come back cut to 254 characters.
            StringBuilder readText = new StringBuilder(255);

            GetPrivateProfileString(section, key, "", readText, 255, iniFilePath);

            return readText.ToString();
        }

        private static void WriteINISetting(string iniFilePath, string section, string key, string value)
        {
            CheckIniFile();

            WritePrivateProfileString(section, key, value, iniFilePath);
        }

    }
}
