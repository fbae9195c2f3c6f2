/*
 * Entry point for a URL-scheme launcher. It receives one argument holding a URL and optional proxy
 * settings, stores the proxy settings in a per-user ini file and downloads a JSON print-job
 * description from the URL. It then sends each job to a printer as raw commands, as files or as
 * ThermalLabel objects. The static constructor resolves the ini path and loads an optional
 * printer-settings plugin before Main runs. Every ini read or write first makes sure the file
 * exists with default keys. Errors during startup or processing are shown in ErrorForm instead of
 * ending the process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using Neodynamic.SDK.Printing;
using TLClientPrintPlugin;
using System.Security.Cryptography.X509Certificates;

static class Program
{
    /// <summary>
    /// The proxy prefixes carry a leading '-' so that they can follow the URL inside one argument.
    /// Main splits on '-', so each piece is matched against the prefix with the dash removed. The
    /// full dashed forms are used only to cut the URL away from the trailing proxy options.
    /// </summary>
    private const string URL_SCHEME_PARAMETER = "urlscheme:";
    private const string PROXY_URI_PARAMETER = "-proxyuri:";
    private const string PROXY_PORT_PARAMETER = "-proxyport:";
    private const string PROXY_CREDENTIALS_USER_PARAMETER = "-proxyusrname:";
    private const string PROXY_CREDENTIALS_PASS_PARAMETER = "-proxyuserpwd:";
    private const string PROXY_CREDENTIALS_DOMAIN_PARAMETER = "-proxyntdom:";

    /// <summary>
    /// These hold only the bare file name until the static constructor rewrites them to the
    /// ApplicationData folder. If that rewrite throws, the ini file is resolved relative to the
    /// working directory.
    /// </summary>
    private static string AppData = "TLClientPrint.ini";
    private static string AppConfigFileName = "TLClientPrint.ini";
    private static string AppName = "TLClientPrint";
    private static string LicenseInfo = "LICENSE_INFO_PLACEHOLDER";
    /// <summary>
    /// Holds the first plugin type found in the static constructor, or stays null when no suitable
    /// DLL is found. Jobs that ask for a print dialog then fail with an exception.
    /// </summary>
    private static IPluginPrinterSettings PluginPrinterSettings = null;

    /// <summary>
    /// Scans the startup folder for DLLs whose full path contains "TLClientPrint". It creates an
    /// instance of the first type implementing IPluginPrinterSettings. A DLL that fails to load or
    /// reflect is skipped, so one bad file does not stop the scan.
    /// </summary>
    static Program()
    {
        try
        {
            AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + AppName;
            AppConfigFileName = AppData + @"\" + AppConfigFileName;

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            //Load Plugin Printer Settings class
            bool PluginLoaded = false;
            foreach (string FileName in Directory.GetFiles(System.Windows.Forms.Application.StartupPath, "*.dll"))
            {
                try
                {
                    if (FileName.Contains("TLClientPrint") && FileName.EndsWith(".dll"))
                    {
                        Assembly ass = Assembly.LoadFile(FileName);
                        Type[] types = ass.GetTypes();
                        foreach (Type t in types)
                        {
                            if (t.GetInterface(typeof(IPluginPrinterSettings).FullName) != null)
                            {
                                PluginPrinterSettings = (IPluginPrinterSettings)Activator.CreateInstance(t);
                                PluginLoaded = true;
                                // The break leaves only the type loop. The PluginLoaded flag then
                                // stops the file loop, so later DLLs are never loaded.
                                break;
                            }         
                        }                             
                    }    
                }
                catch
                {
                    //any exception, so ignore this file ...
                }

                if (PluginLoaded)
                    break;
            }
        }
        catch(Exception ex)
        {
            // The error is only displayed. The type still finishes initializing and Main runs
            // afterwards, possibly without a plugin.
            ErrorForm frm = new ErrorForm();
            frm.SetText(ex.Message + Environment.NewLine + ex.StackTrace);
            frm.ShowDialog();
        }
    }

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        //Store LicenseInfo in the config file so it always matches the running version
        if (String.IsNullOrEmpty(ReadIni(AppConfigFileName, "General", "LicenseInfo")))
            WriteIni(AppConfigFileName, "General", "LicenseInfo", LicenseInfo);
        else
            if (LicenseInfo != ReadIni(AppConfigFileName, "General", "LicenseInfo"))
                WriteIni(AppConfigFileName, "General", "LicenseInfo", LicenseInfo);
                

        // Only a single argument is handled, because the whole launch string arrives as one
        // argument. Any other argument count leaves the process doing nothing beyond the license
        // sync above.
        if (args.Length == 1)
        {
            string urlSchemeArg = null;
            string[] urlparams = args[0].Split(new char[] { '-' });
            foreach (String arg in urlparams)
            {
                if (arg.StartsWith(URL_SCHEME_PARAMETER) && arg.Length > 8)
                {
                    urlSchemeArg = args[0].Split(new string[] { PROXY_URI_PARAMETER, PROXY_PORT_PARAMETER, PROXY_CREDENTIALS_USER_PARAMETER, PROXY_CREDENTIALS_PASS_PARAMETER, PROXY_CREDENTIALS_DOMAIN_PARAMETER }, StringSplitOptions.None)[0];
                }
                else if (arg.StartsWith(PROXY_URI_PARAMETER.Replace("-", String.Empty)))
                {
                    // Each Substring length equals its prefix length with the dash removed:
                    // "proxyuri:" is 9, "proxyport:" is 10, the user and password prefixes are 13
                    // and the domain prefix is 11. Values go straight into the ini file, so they
                    // persist for later launches that pass no proxy options.
                    WriteIni(AppConfigFileName, "General", "ProxyAddress", arg.Trim().Substring(9));
                }
                else if (arg.StartsWith(PROXY_PORT_PARAMETER.Replace("-", String.Empty)))
                {
                    WriteIni(AppConfigFileName, "General", "ProxyPort", arg.Trim().Substring(10));
                }
                else if (arg.StartsWith(PROXY_CREDENTIALS_USER_PARAMETER.Replace("-", String.Empty)))
                {
                    WriteIni(AppConfigFileName, "General", "ProxyCredentialsUser", arg.Trim().Substring(13));
                }
                else if (arg.StartsWith(PROXY_CREDENTIALS_PASS_PARAMETER.Replace("-", String.Empty)))
                {
                    WriteIni(AppConfigFileName, "General", "ProxyCredentialsPass", arg.Trim().Substring(13));
                }
                else if (arg.StartsWith(PROXY_CREDENTIALS_DOMAIN_PARAMETER.Replace("-", String.Empty)))
                {
                    WriteIni(AppConfigFileName, "General", "ProxyCredentialsDomain", arg.Trim().Substring(11));
                }
            }

            // This runs only after the loop, so proxy values given in the same argument are
            // already in the ini file when processUrlScheme reads them back.
            if (urlSchemeArg != null)
                processUrlScheme(urlSchemeArg);
        }
    }


    private static void processUrlScheme(string urlSchemeArg)
    {
        string sUrl;
        WebRequest Request = null;
        WebResponse Response;
        WebProxy Proxy = null;
        string printJobInfoString;
        List<WebPrintJob> webPrintJobs;
        WebPrintJobGroup webPrintJobGroup;

        try
        {
            if (!urlSchemeArg.StartsWith(URL_SCHEME_PARAMETER))
                return;

            // Replace removes every occurrence of the prefix, not just the leading one.
            sUrl = urlSchemeArg.Replace(URL_SCHEME_PARAMETER, String.Empty).Trim();

            if (String.IsNullOrEmpty(sUrl))
                return;

            // The callback is process-wide. It accepts a server certificate only when .NET reports
            // no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // The HttpWebRequest casts below assume an http or https URL. Another scheme yields a
            // different WebRequest type, and the cast throws into the catch block.
            Request = WebRequest.Create(sUrl);     

            ((HttpWebRequest)Request).AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            
            //fake to be IE 11.0, some companies force old versions of IE on their intranet, so,
            //old versions would raise an exception, so, we fake it.
            ((HttpWebRequest)Request).UserAgent = "Mozilla/5.0 (Windows NT 6.2; Trident/7.0; Touch; rv:11.0; " + LicenseInfo + "-" + AppName + ") like Gecko";
            
            ((HttpWebRequest)Request).KeepAlive = true;

            // Proxy settings come only from the ini file. A non-numeric ProxyPort makes int.Parse
            // throw. Credentials are attached only when a user name is set, and the domain is
            // optional.
            if (!String.IsNullOrEmpty(ReadIni(AppConfigFileName, "General", "ProxyAddress")))
            {
                if (String.IsNullOrEmpty(ReadIni(AppConfigFileName, "General", "ProxyPort")))
                    Proxy = new WebProxy(ReadIni(AppConfigFileName, "General", "ProxyAddress"));
                else
                    Proxy = new WebProxy(ReadIni(AppConfigFileName, "General", "ProxyAddress"), int.Parse(ReadIni(AppConfigFileName, "General", "ProxyPort")));
                
                if (!String.IsNullOrEmpty(ReadIni(AppConfigFileName, "General", "ProxyCredentialsUser")))
                {
                    if (!String.IsNullOrEmpty(ReadIni(AppConfigFileName, "General", "ProxyCredentialsDomain")))
                        Proxy.Credentials = new NetworkCredential(ReadIni(AppConfigFileName, "General", "ProxyCredentialsUser"), ReadIni(AppConfigFileName, "General", "ProxyCredentialsPass"), ReadIni(AppConfigFileName, "General", "ProxyCredentialsDomain"));
                    else
                        Proxy.Credentials = new NetworkCredential(ReadIni(AppConfigFileName, "General", "ProxyCredentialsUser"), ReadIni(AppConfigFileName, "General", "ProxyCredentialsPass"));                        
                }
                    
                Request.Proxy = Proxy;
            }

            Response = Request.GetResponse();

            // The using block disposes the response once the whole body has been read and decoded
            // as UTF-8.
            using (Response)
                printJobInfoString = Encoding.UTF8.GetString(ReadFully(Response.GetResponseStream(), 0));
            if (String.IsNullOrEmpty(printJobInfoString))
                throw new Exception("Invalid content: " + sUrl + " - Make sure you are using the right API for TLClientPrint");
            
            webPrintJobs = new List<WebPrintJob>();
            // A group is recognised only when the body starts with exactly this text, with no
            // leading whitespace. Anything else is parsed as a single job.
            if (printJobInfoString.StartsWith("{\"WebPrintJobGroup\""))
            {
                webPrintJobGroup = new WebPrintJobGroup();
                webPrintJobGroup.CreateFromString(printJobInfoString);
                webPrintJobs = webPrintJobGroup.PrintJobs;
            }
            else
            {
                WebPrintJob webPrintJob = new WebPrintJob();
                webPrintJob.CreateFromString(printJobInfoString);
                webPrintJobs.Add(webPrintJob);
            } 

            // Each job takes exactly one path, in priority order: raw printer commands, then
            // files, then ThermalLabel objects.
            foreach (WebPrintJob printJob in webPrintJobs)
            {
                //if ShowPrintDialog then the plugin supplies the printer settings
                if (printJob.ShowPrintDialog)
                {                    
                    if (PluginPrinterSettings == null)
                        throw new Exception("Must implement TLClientPrint.Plugin to support PrintDialog");

                    // A null result means the user cancelled the dialog. Only this job is skipped
                    // and the remaining jobs still print.
                    var tempPS = PluginPrinterSettings.CreatePrinterSettings();
                    //if user clicked Cancel btn then skip print this job
                    if (tempPS == null)
                        continue;

                    printJob.PrinterSettings = tempPS;
                    printJob.Copies = PluginPrinterSettings.Copies;
                    printJob.PrintOrientation = PluginPrinterSettings.PrintOrientation;
                    printJob.Replicates = PluginPrinterSettings.Replicates;
                }

                if (printJob.RawPrinterCommands != null && printJob.RawPrinterCommands.Length > 0)
                {
                    // PrintUtils takes its printer through a static property, so it must be set
                    // before each ExecuteCommand call.
                    PrintUtils.PrinterSettings = printJob.PrinterSettings;
                    PrintUtils.ExecuteCommand(printJob.RawPrinterCommands);
                }
                else if (printJob.PrintFiles != null && printJob.PrintFiles.Length > 0)
                {
                    using (WindowsPrintJob wpj = new WindowsPrintJob())
                    {
                        wpj.PrinterSettings = printJob.PrinterSettings;
                        wpj.PrintOrientation = printJob.PrintOrientation;
                        wpj.Copies = printJob.Copies;
                        wpj.Replicates = printJob.Replicates;

                        wpj.PrintFiles(printJob.PrintFiles);
                    }
                }
                else
                {
                    using (WindowsPrintJob wpj = new WindowsPrintJob())
                    {
                        wpj.PrinterSettings = printJob.PrinterSettings;
                        wpj.PrintOrientation = printJob.PrintOrientation;
                        wpj.Copies = printJob.Copies;
                        wpj.Replicates = printJob.Replicates;
                        wpj.CommandsOptimizationEnabled = printJob.CommandsOptimizationEnabled;
                        wpj.Duplex = printJob.Duplex;
                        wpj.FingerprintSettings.DisableRun = printJob.FingerprintSettings.DisableRun;
                        wpj.MarginLeft = printJob.MarginLeft;
                        wpj.MarginTop = printJob.MarginTop;
                        
                        // The license is set on static ThermalLabel properties, so each job
                        // overwrites the values left by the previous job.
                        Neodynamic.SDK.Printing.ThermalLabel.LicenseOwner = printJob.LicenseOwner;
                        Neodynamic.SDK.Printing.ThermalLabel.LicenseKey = printJob.LicenseKey;

                        // A "TLRAWG:" prefix on the printer name selects graphic output. The
                        // prefix is stripped so that the real printer name is used. For example,
                        // "TLRAWG:Zebra" prints as a graphic to "Zebra".
                        bool printRawGraphic = wpj.PrinterSettings.PrinterName.StartsWith(@"TLRAWG:");
                        if (printRawGraphic)
                            wpj.PrinterSettings.PrinterName = wpj.PrinterSettings.PrinterName.Replace(@"TLRAWG:", string.Empty);

                        if (printRawGraphic)
                        {
                            // A non-empty ThermalLabelGroup takes precedence, and
                            // printJob.ThermalLabel is then ignored. Inside the loop Replicates is
                            // reset for every label. For example, with Copies 3 and Replicates 1,
                            // a label with a DataSource gets Replicates 3 while one without gets
                            // 1.
                            if (printJob.ThermalLabelGroup.Count > 0)
                            {
                                foreach (Neodynamic.SDK.Printing.ThermalLabel l in printJob.ThermalLabelGroup)
                                {
                                    //update Replicates based on Copies so Template with DataSource does not print all Copies everytime down to the printer
                                    //Copies is a client-side option only
                                    if (l.DataSource != null)
                                        wpj.Replicates = wpj.Copies;
                                    else
                                        wpj.Replicates = printJob.Replicates;

                                    wpj.PrintAsGraphic(l);                                    
                                }                                  
                            }
                            else
                            {
                                //update Replicates based on Copies so Template with DataSource does not print all Copies everytime down to the printer
                                //Copies is a client-side option only
                                if (printJob.ThermalLabel.DataSource != null)
                                    wpj.Replicates = wpj.Copies;

                                wpj.PrintAsGraphic(printJob.ThermalLabel);
                            }
                        }
                        else
                        {
                            if (printJob.ThermalLabelGroup.Count > 0)
                            {
                                foreach (Neodynamic.SDK.Printing.ThermalLabel l in printJob.ThermalLabelGroup)
                                {
                                    //update Replicates based on Copies so Template with DataSource does not print all Copies everytime down to the printer
                                    //Copies is a client-side option only
                                    if (l.DataSource != null)
                                        wpj.Replicates = wpj.Copies;
                                    else
                                        wpj.Replicates = printJob.Replicates;

                                    wpj.Print(l);                                    
                                }
                            }
                            else
                            {
                                //update Replicates based on Copies so Template with DataSource does not print all Copies everytime down to the printer
                                //Copies is a client-side option only
                                if (printJob.ThermalLabel.DataSource != null)
                                    wpj.Replicates = wpj.Copies;

                                wpj.Print(printJob.ThermalLabel);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in fetching, parsing or printing ends the whole run. Jobs after the
            // failing one are not printed.
            ErrorForm frm = new ErrorForm();
            frm.SetText(ex.Message + Environment.NewLine + ex.StackTrace);
            frm.ShowDialog();
        }
    }


    /// <summary>
    /// Reads the stream to its end into a growing buffer. The buffer starts at 32768 bytes when
    /// initialLength is below 1, as it is for the only caller, which passes 0.
    /// </summary>
    private static byte[] ReadFully(Stream stream, int initialLength)
    {
        if (initialLength < 1)
            initialLength = 32768;

        byte[] buffer = new byte[initialLength];
        int read = 0;

        int chunk;
        while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
        {
            read += chunk;

            // When the buffer is full, one probe byte tells whether the stream has ended. At
            // exactly 32768 bytes the full buffer is returned without copying.
            if (read == buffer.Length)
            {
                int nextByte = stream.ReadByte();

                if (nextByte == -1)
                    return buffer;

                // The buffer doubles, and the probe byte is stored at the next slot. For example,
                // a 40000-byte body grows to a 65536-byte buffer and is trimmed to 40000 below.
                byte[] newBuffer = new byte[buffer.Length * 2];
                Array.Copy(buffer, newBuffer, buffer.Length);
                newBuffer[read] = (byte)nextByte;
                buffer = newBuffer;
                read++;
            }
        }

        byte[] ret = new byte[read];
        Array.Copy(buffer, ret, read);
        return ret;
    }


    /// <summary>
    /// Called before every ini read and write, so the first access creates the folder and a General
    /// section with every key empty. An existing file is never touched.
    /// </summary>
    private static void createDefaultAppConfigFile()
    {
        if (File.Exists(AppConfigFileName))
            return;
       
        StringBuilder sb = new StringBuilder("[General]");
        sb.Append(System.Environment.NewLine);
        sb.Append("ProxyAddress=");
        sb.Append(System.Environment.NewLine);
        sb.Append("ProxyPort=");
        sb.Append(System.Environment.NewLine);
        sb.Append("ProxyCredentialsUser=");
        sb.Append(System.Environment.NewLine);
        sb.Append("ProxyCredentialsPass=");
        sb.Append(System.Environment.NewLine);
        sb.Append("ProxyCredentialsDomain=");
        sb.Append(System.Environment.NewLine);
        sb.Append("LicenseInfo=");

        string folderPath = Path.GetDirectoryName(AppConfigFileName);
        if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

        File.WriteAllText(AppConfigFileName, sb.ToString());
    }


    /// <summary>
    /// The 255-character buffer caps the returned value, and the API truncates longer values. A
    /// missing key or section yields the empty default. Each call reads the file again, without
    /// caching.
    /// </summary>
    private static string ReadIni(string path, string section, string key)
    {
        createDefaultAppConfigFile();
        StringBuilder value = new StringBuilder(255);
        GetPrivateProfileString(section, key, String.Empty, value, 255, path);
        return value.ToString();
    }


    /// <summary>
    /// WritePrivateProfileString adds or replaces the key in the section. Its boolean result is
    /// ignored, so a failed write goes unnoticed.
    /// </summary>
    private static void WriteIni(string path, string section, string key, string value)
    {
        createDefaultAppConfigFile();
        WritePrivateProfileString(section, key, value, path);
    }

    /// <summary>
    /// CharSet.Unicode binds these imports to the wide-character versions of the kernel32 profile
    /// functions.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint GetPrivateProfileString(
        string lpAppName,
        string lpKeyName,
        string lpDefault,
        System.Text.StringBuilder lpReturnedString,
        uint nSize,
        string lpFileName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool WritePrivateProfileString(
        string lpAppName,
        string lpKeyName,
        string lpString,
        string lpFileName);
}

/// <summary>
/// Exposes a ResourceManager for the "TLClientPrint.AboutForm" resources in this assembly. It is
/// created on the first call and cached in resourceMan. The culture is only stored and returned
/// here.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class ResourceText {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (object.ReferenceEquals(resourceMan, null)) {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TLClientPrint.AboutForm", typeof(ResourceText).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }
    internal static global::System.Globalization.CultureInfo GetCulture() {
        return resourceCulture;
    }
    internal static void SetCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }
}
