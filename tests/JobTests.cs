/*
 * Runs the built program end to end against jobs served over HTTP by a small local server. Each
 * test gets its own temporary folder, created in the constructor and deleted in Dispose. The
 * started program uses that folder as its working folder and HOME, so printer files and the INI
 * end up there. Start launches the program, and Run also waits through Ends, which fails the test
 * unless the program exits by itself with code 0 within a minute. Dialog tests drive real windows
 * with xdotool and read the clipboard with xclip, both through bash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Each job of shared/JOBS.md, through TLClientPrint.exe started as the README's start command starts it,
/// in a fresh folder that is both its current folder (where the stand-in printers write) and its HOME.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// Two folders above the test output folder, where the program file tlclientprint is expected.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
    /// <summary>
    /// A new GUID per test instance keeps runs in separate folders.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "tlclientprint-" + Guid.NewGuid().ToString("N"));

    public JobTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        // Recursive, so everything the program wrote under the folder is removed too.
        Directory.Delete(dir, true);
    }

    string Ini
    {
        get { return File.ReadAllText(Path.Combine(dir, @".config\TLClientPrint\TLClientPrint.ini")); }
    }

    string Printed(string printer)
    {
        // Printers are files named after the printer, relative to the program's working folder.
        return File.ReadAllText(Path.Combine(dir, printer));
    }

    Process Start(string argument)
    {
        // Quoting keeps the argument as one argument even when it is empty, as in the start-up
        // test.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Root, "tlclientprint"), "\"" + argument + "\"") { UseShellExecute = false, WorkingDirectory = dir };
        start.EnvironmentVariables["HOME"] = dir;
        // With XDG_CONFIG_HOME unset, the configuration folder falls back to the per-test HOME.
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        return Process.Start(start);
    }

    void Run(string argument)
    {
        Ends(Start(argument));
    }

    static void Ends(Process program)
    {
        // A killed process has exited but does not report code 0, so the assertion below then
        // fails.
        if (!program.WaitForExit(60000))
            program.Kill();
        Assert.True(program.HasExited && program.ExitCode == 0, "the program did not end by itself");
    }

    /// <summary>Runs a shell command; its output.</summary>
    static string Shell(string command)
    {
        // The command goes inside single quotes for bash -c, so the commands passed here use only
        // double quotes.
        ProcessStartInfo start = new ProcessStartInfo("bash", "-c '" + command + "'") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process shell = Process.Start(start))
        {
            // Output is read to the end before waiting, so a full pipe cannot leave the shell
            // blocked while this waits.
            string output = shell.StandardOutput.ReadToEnd();
            shell.WaitForExit();
            return output;
        }
    }

    /// <summary>Waits for the window with this title, gives it the keyboard and types there as a person would (xdotool key or type).</summary>
    static void Type(string title, string xdotool)
    {
        // search --sync waits, bounded by timeout 30, for a visible window with the title; only
        // the first match is used, and windowfocus --sync waits for focus before xdotool sends
        // anything.
        Shell("w=$(timeout 30 xdotool search --sync --onlyvisible --name \"" + title + "\" | head -1) && xdotool windowfocus --sync $w && xdotool " + xdotool);
    }

    [Fact]
    public void StartUpStoresLicenseInfoInTheDefaultIniFile()
    {
        Run("");

        Assert.Equal("[General]\nProxyAddress=\nProxyPort=\nProxyCredentialsUser=\nProxyCredentialsPass=\nProxyCredentialsDomain=\nLicenseInfo=LICENSE_INFO_PLACEHOLDER", Ini);
    }

    [Fact]
    public void PrintsEachKindOfJobInAGroup()
    {
        File.WriteAllText(Path.Combine(dir, "a.txt"), "A;");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "B;");
        using (Server server = new Server(@"{""WebPrintJobGroup"":[
            {""PrinterSettings"":{""PrinterName"":""raw.prn""},""RawPrinterCommands"":""^XA^FDraw^FS^XZ""},
            {""PrinterSettings"":{""PrinterName"":""files.prn""},""Copies"":2,""PrintFiles"":[""a.txt"",""b.txt""]},
            {""PrinterSettings"":{""PrinterName"":""labels.prn""},""Copies"":3,""Replicates"":5,""Duplex"":true,""FingerprintSettings"":{""DisableRun"":true},
             ""ThermalLabelGroup"":[{""Text"":""one""},{""Text"":""two"",""DataSource"":[{""N"":1}]}]},
            {""PrinterSettings"":{""PrinterName"":""TLRAWG:graphic.prn""},""PrintOrientation"":""Landscape"",""MarginLeft"":1.5,""MarginTop"":2,
             ""CommandsOptimizationEnabled"":true,""ThermalLabel"":{""Text"":""gráfico""}}]}"))
        {
            Run("urlscheme:http://127.0.0.1:" + server.Port + "/job");
        }

        Assert.Equal("^XA^FDraw^FS^XZ", Printed("raw.prn"));
        // Each file is written Copies times before the next one: 2 copies of a then b give
        // A;A;B;B;.
        Assert.Equal("A;A;B;B;", Printed("files.prn"));
        // The label with a one-record DataSource is expected with Replicates=3 rather than the
        // job's 5, and its record follows its text as JSON.
        Assert.Equal(
            "Print Copies=3 Replicates=5 PrintOrientation=Portrait CommandsOptimizationEnabled=False Duplex=True FingerprintSettings.DisableRun=True MarginLeft=0 MarginTop=0\none\n" +
            "Print Copies=3 Replicates=3 PrintOrientation=Portrait CommandsOptimizationEnabled=False Duplex=True FingerprintSettings.DisableRun=True MarginLeft=0 MarginTop=0\ntwo\n{\"N\":1}\n",
            Printed("labels.prn"));
        // The TLRAWG: prefix is expected to select PrintAsGraphic and to be dropped from the file
        // name; MarginLeft shows as 1.5 because the block uses the invariant culture.
        Assert.Equal(
            "PrintAsGraphic Copies=1 Replicates=1 PrintOrientation=Landscape CommandsOptimizationEnabled=True Duplex=False FingerprintSettings.DisableRun=False MarginLeft=1.5 MarginTop=2\ngráfico\n",
            Printed("graphic.prn"));
    }

    [Fact]
    public void StoresProxySettingsAndFetchesTheJobThroughTheProxy()
    {
        using (Server proxy = new Server(@"{""PrinterSettings"":{""PrinterName"":""proxied.prn""},""RawPrinterCommands"":""via proxy""}"))
        {
            Run("-proxyuri:127.0.0.1-proxyport:" + proxy.Port + "-proxyusrname:ana-proxyuserpwd:secret-proxyntdom:office");
            Assert.Contains("ProxyAddress=127.0.0.1\nProxyPort=" + proxy.Port + "\nProxyCredentialsUser=ana\nProxyCredentialsPass=secret\nProxyCredentialsDomain=office\n", Ini);

            // The .test domain is reserved and does not resolve, so the job can only arrive
            // through the proxy.
            Run("urlscheme:http://printjobs.test/job");

            Assert.Equal("via proxy", Printed("proxied.prn"));
            // A proxied request carries the absolute URL in its request line.
            Assert.StartsWith("GET http://printjobs.test/job ", proxy.Requests[0]);

            // proxy settings after the URL in the same argument: stored first, then the URL alone is fetched through them
            using (Server moved = new Server(@"{""PrinterSettings"":{""PrinterName"":""moved.prn""},""RawPrinterCommands"":""via moved proxy""}"))
            {
                Run("urlscheme:http://printjobs.test/job-proxyuri:127.0.0.1-proxyport:" + moved.Port);

                Assert.Equal("via moved proxy", Printed("moved.prn"));
                Assert.StartsWith("GET http://printjobs.test/job ", moved.Requests[0]);
            }
        }
    }

    [Fact]
    public void PrintDialogCancelSkipsAJobAndOkPrintsWithItsSettings()
    {
        using (Server server = new Server(@"{""WebPrintJobGroup"":[
            {""ShowPrintDialog"":true,""PrinterSettings"":{""PrinterName"":""skipped.prn""},""RawPrinterCommands"":""skipped""},
            {""ShowPrintDialog"":true,""Copies"":7,""ThermalLabel"":{""Text"":""chosen""}}]}"))
        {
            Process program = Start("urlscheme:http://127.0.0.1:" + server.Port + "/job");
            Type("Printer Settings", "key Escape");
            // Gives the first dialog time to close, so the next search does not find it again.
            Thread.Sleep(1500);
            // The printer-name box has focus when the dialog opens, so the typed text becomes the
            // printer name.
            Type("Printer Settings", "type --delay 50 dialog.prn");
            // Tab Up Up raises copies from 1 to 3, Tab Down picks Landscape, Tab Up sets
            // replicates to 2, and Return presses OK; the labels take no focus.
            Type("Printer Settings", "key --delay 100 Tab Up Up Tab Down Tab Up Return");
            Ends(program);
        }

        Assert.False(File.Exists(Path.Combine(dir, "skipped.prn")));
        // The dialog's values replace the job's own, so Copies is 3 rather than 7.
        Assert.StartsWith("Print Copies=3 Replicates=2 PrintOrientation=Landscape ", Printed("dialog.prn"));
    }

    [Fact]
    public void AnEmptyAnswerShowsErrorFormUntilClosed()
    {
        using (Server server = new Server(""))
        {
            Process program = Start("urlscheme:http://127.0.0.1:" + server.Port + "/job");
            string shown = "";
            // At most 20 rounds, stopping once some text has been read or the program has exited.
            for (int tries = 0; tries < 20 && shown == "" && !program.HasExited; tries++)
            {
                // the copy may not have reached the clipboard yet when it is read: copy and read again
                Type("AboutForm", "key ctrl+c");
                Thread.Sleep(250);
                shown = Shell("timeout 10 xclip -o -selection clipboard");
            }
            // Escape closes the error form, after which the program must exit with code 0.
            Type("AboutForm", "key Escape");
            Ends(program);

            Assert.StartsWith("Invalid content: http://127.0.0.1:" + server.Port + "/job", shown);
            // The empty answer must leave exactly one file in the folder, so no printer file was
            // written.
            Assert.Single(Directory.GetFiles(dir));
        }
    }

    /// <summary>Answers every HTTP request on 127.0.0.1 with the same body, keeping each request line; as a proxy too.</summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public Server(string body)
        {
            listener.Start();
            // A single background thread serves one client at a time and does not keep the test
            // process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            NetworkStream stream = client.GetStream();
                            StreamReader request = new StreamReader(stream, Encoding.ASCII);
                            lock (Requests)
                                Requests.Add(request.ReadLine());
                            // Header lines are skipped up to the blank line, and any request body
                            // is left unread.
                            while (!string.IsNullOrEmpty(request.ReadLine()))
                            {
                            }
                            // Content-Length counts UTF-8 bytes, so each á in a body adds two
                            // bytes, not one.
                            byte[] content = Encoding.UTF8.GetBytes(body);
                            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(answer, 0, answer.Length);
                            stream.Write(content, 0, content.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            // Stopping makes the blocked AcceptTcpClient throw, which ends the server thread
            // through its catch.
            listener.Stop();
        }
    }
}
