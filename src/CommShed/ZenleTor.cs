/*
 * Puts a USB device into its bootloader over a serial port and then copies a firmware file onto
 * the removable drive the device exposes. The Program path runs in this order: Browse stores the
 * full file path, TriggerBootloader finds the COM port by its WMI caption and resets it with a
 * 1200 baud DTR pulse, polls up to 5 s for the drive label, and CopyFileToUsbDrive writes the file
 * to that drive's root. The Check FW buttons send a text query on the shared serialPort; the reply
 * arrives on DataReceived, is shown for 3 s, and the port is then closed on the UI thread. Status
 * lines go through SetTextAndStartTimer, whose one-shot timer clears them. A separate path uses
 * the designer port serialPort1 and the port combo, or runs a command-line tool through cmd.exe.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Management;
using System.IO;
using System.Linq;

namespace CommShed
{
    /// <summary>
    /// Two serial ports coexist in this form. serialPort1 comes from the designer and is used only
    /// by btnOPEN_Click. serialPort is created in the constructor and is used by the firmware-query
    /// buttons and the DataReceived handler.
    /// </summary>
    public class ZenleTor : Form
    {
        public ZenleTor()
        {
            InitializeComponent();

            // Extract the version string from the assembly metadata
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            StatusLabel.Text = string.Format("v{0}", version);
            // Only the baud rate and event hook are set here. PortName and DtrEnable are set each
            // time a Check FW button opens the port, so it must be closed before another check can
            // reuse it.
            serialPort = new SerialPort();
            serialPort.BaudRate = 9600;
            serialPort.DataReceived += SerialPort_DataReceived;


            // This is a one-shot status timer. SetTextAndStartTimer starts it, and Timer_Tick
            // clears textBox_Info and stops it, so each status line stays visible for about 3000
            // ms.
            timer.Interval = 3000; 
            timer.Tick +=Timer_Tick;

        }

       
        private void SetControlState()
        //----------------------------
        {
            
        }

        //-----------------------------------This captures the available com ports-----
        private void LoadValues()
        {
            // Joins two sources: port names from the serial API and the WMI Plug and Play captions
            // that contain "(COM". The result labels each port name with its device caption.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                string[] portList = SerialPort.GetPortNames();
                // ToList pulls the WMI results once, so each later lookup searches an in-memory
                // list instead of querying WMI again.
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList().Select(p => p["Caption"].ToString());

                // Each entry is built as name, " - ", caption, e.g. "COM3 - USB Serial Device
                // (COM3)". When no caption contains the name, FirstOrDefault gives null and the
                // entry ends in "COM3 - ". btnOPEN_Click and button2_Click cut at the " -"
                // separator to recover the port name.
                var tList = portList.Select(n => n + " - " + ports.FirstOrDefault(s => s.Contains(n))).ToList();

                foreach (string s in tList)
                {
                    Console.WriteLine(s);
                    cboPORT.Items.Add(s);

                }
                // With no ports the combo has no items, and setting index 0 throws
                // ArgumentOutOfRangeException.
                cboPORT.SelectedIndex = 0;
                textBox1.Text = " ";

            }
            // Replaces the "v" version text set in the constructor with a longer label.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            StatusLabel.Text = string.Format("BootloaderStarter {0}", version);
        }
        //-------------------

        private void btnOPEN_Click(object sender, EventArgs e)
        {
            // Works as a toggle on serialPort1. If the port is open, it closes it and re-enables
            // the combo. Otherwise it does a short 1200 baud open and close on the chosen port.
            if (serialPort1.IsOpen)
            {
                string text0 = "Serial Port " + cboPORT.Text + " Closed";
                // Any exception from Close is swallowed, so the button and text still switch back
                // even if closing fails.
                try
                {
                    serialPort1.Close();
                }


                catch
                {

                }
                btnOPEN.Text = "Open Port";
                textBox1.Text = text0;
                cboPORT.Enabled = true;
            }
            else
            {
                string text1 = "Serial Port " + cboPORT.Text + " Opened";
                // Takes the text before " -": "COM3 - USB Serial Device (COM3)" gives "COM3". If
                // the text has no " -", IndexOf returns -1 and Substring throws before any port
                // setting is touched.
                string comPortValue = cboPORT.Text.Substring(0, cboPORT.Text.IndexOf(" -"));
                serialPort1.PortName = comPortValue;
                // Opening at 1200 baud and then closing is the widely used signal that asks some
                // USB serial boards to restart into their bootloader. The other settings are plain
                // 8 data bits, no parity, one stop bit.
                serialPort1.BaudRate = 1200;
                serialPort1.Parity = Parity.None;
                serialPort1.DataBits = 8;
                serialPort1.StopBits = StopBits.One;
                try
                {
                    serialPort1.Open();
                    cboPORT.Enabled = false;
                    Thread.Sleep(200);
                    try
                    {
                        // Close is where the outcome is read. Access denied is reported as such.
                        // Any other exception is reported as "Bootloader Triggered", and
                        // LoadValues rebuilds the port list.
                        serialPort1.Close();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        text1 = "Access to " + cboPORT.Text + " is denied";
                        textBox1.Text = text1;

                    }
                    catch (Exception)
                    {
                        comPortValue = null;
                        text1 = "Bootloader Triggered ";
                        textBox1.Text = text1;
                        LoadValues();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Failures from Open itself take the same two routes as failures from Close.
                    // UnauthorizedAccessException from Open typically means another program holds
                    // the port.
                    text1 = "Access to " + cboPORT.Text + " is denied";
                    textBox1.Text = text1;
                }
                catch (Exception)
                {
                    // Any other Open failure is also reported as triggered and reloads the list,
                    // matching the inner handler above.
                    comPortValue = null;
                    text1 = "Bootloader Triggered ";
                    textBox1.Text = text1;
                    LoadValues();
                }
            }


        }

        private void cboDATA_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }

        //--------------------


        //--------------------

        private void but_About_Click(object sender, EventArgs e)
        {
            string message = "This program activates the bootloader in UX thus allowing the user to update the firmware to these units." + Environment.NewLine +
                 "Connect a USB cable between the computer and the unit to be updated, select the firmware file to uploaded and press the 'Program UX Firmware' button." + Environment.NewLine +
                  "The Check FW button will show the current UX firmware";
            MessageBox.Show(message);
        }



        //-----------------This runs bossac on the selected port
        private void button2_Click(object sender, EventArgs e)
        {
            // Uses the same " -" split as btnOPEN_Click. The regex then accepts only "COM"
            // followed by digits, such as "COM12", so nothing else from the combo text reaches the
            // command line.
            string comPortValue = cboPORT.Text.Substring(0, cboPORT.Text.IndexOf(" -"));
            if (!Regex.IsMatch(comPortValue, @"^COM\d+$"))
            {
                textBox1.Text = "Invalid port";
                return;
            }
            // Stripping double quotes keeps the name inside the single pair of quotes added below,
            // so it stays one argument even with spaces. After Browse the textbox holds only the
            // file name, so the tool resolves it relative to the working directory.
            string fileName = textBox_FileName.Text.Replace("\"", string.Empty);
            string path = Assembly.GetExecutingAssembly().Location;
            string appPath = System.IO.Path.GetDirectoryName(path);
           
            Process p = new Process();
            // The tool folder sits under the directory of the running executable. cmd.exe /c looks
            // up the tool name in this working directory first and then on PATH.
            p.StartInfo.WorkingDirectory = appPath + "\\tools\\bossac";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = @"cmd.exe";
            // textBox1 shows the same command line the process receives, minus the leading "/c ".
            textBox1.Text = "bossac" + " -i -d" + " --port=" + comPortValue + " -U true" + " -i" + " -e" + " -w" + " -v" + " \"" + fileName + "\"" + " -R"; 
            p.StartInfo.Arguments = "/c " + "bossac" + " -i -d" + " --port=" + comPortValue + " -U true" + " -i" + " -e" + " -w" + " -v" + " \"" + fileName + "\"" + " -R"; 
            p.StartInfo.CreateNoWindow = true; //Set this to true if you want to hide the window
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.Start();
            // ReadToEnd blocks the UI thread until the tool closes its output. Only standard
            // output ends up in richTextBox1.
            string s = p.StandardOutput.ReadToEnd();
            p.Close();
            richTextBox1.Text = s;

        }




        //-----------------This is the firmware file chooser
        private void btn_Browse_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = "c:\\";
            // The file dialog lists only .uf2 files.
            openFileDialog.Filter = "Firmware files (*.uf2) | *.uf2;";

            openFileDialog.FilterIndex = 1;
            openFileDialog.Multiselect = false;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The textbox keeps just the name for display, while FirmwareFilename holds the
                // full path. btnProgramUX_Click reads FirmwareFilename, not the textbox.
                textBox_FileName.Text = openFileDialog.SafeFileName;
                FirmwareFilename = openFileDialog.FileName;
            }

            
            else
            {
                // Cancelling clears FirmwareFilename, so a later Program click reports "No file
                // selected." instead of reusing an earlier choice.
                textBox_FileName.Text = "No file selected";
                FirmwareFilename = string.Empty;
            }

        }
        //-----------------Find UX
        private void btn_FindUX_Click(object sender, EventArgs e)
        {
            // Shows either a name such as "COM7" or the text "UX not found".
            string portName = FindArduinoPort();
            textBox_ConnectedUX.Text = portName;

            
        }

        //-------------------
        //Find the UX
        private string FindArduinoPort()
        {
            // PowerShell command to list COM port devices
            string psCommand = "Get-WmiObject -Class Win32_PnPEntity | Where-Object { $_.Name -like '*COM*' }";

            // Create a new process to run PowerShell command
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-Command \"{psCommand}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Start the process and capture output
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                // The output is read to the end before WaitForExit, so the whole PowerShell
                // listing is in hand before any parsing.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Parse output to find COM port
                string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    // A line matches if it contains either of the two description strings, and the
                    // first matching line decides the result.
                    if (line.Contains("Arduino Leonardo") || line.Contains("USB Serial Device"))
                    {
                        // The start index is one past "(", so the result keeps the "COM" prefix.
                        // For "USB Serial Device (COM7)", "(" is at 18, so start is 19 and ")" is
                        // at 23; Substring(19, 4) gives "COM7".
                        int comStartIndex = line.IndexOf("(COM") + 1;
                        int comEndIndex = line.IndexOf(")", comStartIndex);
                        return line.Substring(comStartIndex, comEndIndex - comStartIndex);
                    }
                }
            }

            return "UX not found"; // UX COM port not found
        }






        //-----------------
        private bool CopyFileToUsbDrive(string sourceFilePath, string usbDriveLabel)
        {
            // Returns true only when at least one ready removable drive has exactly the given
            // volume label and every copy succeeds. Any exception, including a missing source
            // file, is written to the console and gives false.
            try
            {
                // Get all removable drives
                List<DriveInfo> usbDrives = DriveInfo.GetDrives()
                    .Where(drive => drive.DriveType == DriveType.Removable && drive.IsReady && drive.VolumeLabel == usbDriveLabel)
                    .ToList();

                // Check if any USB drive with the specified label is found
                if (usbDrives.Count == 0)
                {
                    Console.WriteLine("No USB drive with the specified label found.");
                    SetTextAndStartTimer("Copying firmware to UX.");
                    return false;
                }

                // Copy the file to the root directory of each matching USB drive
                foreach (var usbDrive in usbDrives)
                {
                    // The file keeps its own name at the drive root, and overwrite is true, so an
                    // existing file of that name is replaced. Every matching drive receives a
                    // copy.
                    string destinationFilePath = Path.Combine(usbDrive.RootDirectory.FullName, Path.GetFileName(sourceFilePath));
                    File.Copy(sourceFilePath, destinationFilePath, true);
                }

                return true; // File copy operation succeeded
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return false; // File copy operation failed
            }
        }


        //-----------------V27 UX Firmware Load
        private void btn_v27Firmware_Click(object sender, EventArgs e)
        {


            // The source is a fixed absolute path. On a machine where that file is absent,
            // File.Copy throws and the failure message is shown.
            string sourceFilePath = "C:\\Users\\devuser\\OneDrive - BraleVel\\00 - ABC - Current Hardware\\31 - UX\\Firmware\\03 - Current - revH - RP2040 & SAMD21E\\USB_HubSW_Protocol_4_V27\\build\\rp2040.rp2040.generic\\USB_HubSW_Protocol_4_V27.ino.uf2";
            string usbDriveLabel = "RPI-RP2";
            // This status is set just before the copy; the result message replaces it right after
            // and restarts the 3 s timer.
            SetTextAndStartTimer("Copying firmware to UX.");
            bool success = CopyFileToUsbDrive(sourceFilePath, usbDriveLabel);

            if (success)
            {
                Console.WriteLine("File copied successfully to UX.");
                SetTextAndStartTimer("File copied successfully to UX.");
            }
            else
            {
                Console.WriteLine("Failed to copy the file to the UX.");
                SetTextAndStartTimer("Failed to copy the file to the UX.");
            }
        }
        //-----------------

        //-----------------Function to get the COM port for the UX
        private static string FindComPortByDescription(string description)
        {
            // A null return means no matching device; callers test for null.
            string comPort = null;

            try
            {
                // Create a WMI query
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
                using (ManagementObjectCollection queryCollection = searcher.Get())
                // Loop through the query results
                foreach (ManagementObject queryObj in queryCollection)
                {
                    // A null Caption turns into null through ?. and is then rejected by
                    // IsNullOrEmpty.
                    string deviceDescription = queryObj["Caption"]?.ToString();

                    if (!string.IsNullOrEmpty(deviceDescription) && deviceDescription.Contains(description))
                    {
                        // Traced with "USB Serial Device (COM5)": "(" is at 18, so start is 22,
                        // and ")" is at 23. Substring(22, 1) gives "5", which is prefixed back to
                        // "COM5". LastIndexOf means the last parenthesised group is used.
                        int comPortStart = deviceDescription.LastIndexOf("(COM") + 4; // Find the start of the COM port
                        int comPortEnd = deviceDescription.LastIndexOf(")"); // Find the end of the COM port

                        // The WMI filter ensures "(COM" is present, so start always lands past it.
                        // This test rejects a caption whose last ")" comes before that point.
                        if (comPortStart >= 0 && comPortEnd >= 0 && comPortStart < comPortEnd)
                        {
                            comPort = "COM" + deviceDescription.Substring(comPortStart, comPortEnd - comPortStart); // Extract the COM port
                            break; // Found the matching device
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // WMI failures are logged and leave comPort null.
                Console.WriteLine("Error: " + ex.Message);
            }

            return comPort;
        }

        //-----------------
        private static bool ResetArduinoBootloader(string comPortName)
        {
            // Opens at 1200 baud with DTR asserted, holds for one second, then drops DTR and
            // closes. The using block disposes the port on every path, including the exception
            // paths below.
            try
            {
                // Open the serial port
                using (SerialPort serialPort = new SerialPort(comPortName))
                {
                    serialPort.BaudRate = 1200;
                    serialPort.DtrEnable = true;
                    serialPort.Open();

                    // Wait for 1 second
                    Thread.Sleep(1000);

                    // Disable DTR
                    serialPort.DtrEnable = false;
                    serialPort.Close();

                    return true; // Reset operation succeeded
                }
            }
            catch (System.IO.IOException ex)
            {
                Console.WriteLine("IO Error: " + ex.Message);

                // An IO error still counts as a successful reset
                return true;
            }
            catch (Exception ex)
            {
                // Any exception other than IOException, such as access denied, returns false.
                Console.WriteLine("Error: " + ex.Message);
                return false; // Reset operation failed
            }
        }



        //-----------------V28 UX Firmware Load
        private void btn_v28Firmware_Click(object sender, EventArgs e)
        {
            // Same flow as the v27 button; only the fixed source path differs.
            string sourceFilePath = "C:\\Users\\devuser\\OneDrive - BraleVel\\00 - ABC - Current Hardware\\31 - UX\\Firmware\\03 - Current - revH - RP2040 & SAMD21E\\USB_HubSW_Protocol_4_V28\\build\\rp2040.rp2040.generic\\USB_HubSW_Protocol_4_V28.ino.uf2";
            string usbDriveLabel = "RPI-RP2";
            SetTextAndStartTimer("Copying firmware to UX.");
            bool success = CopyFileToUsbDrive(sourceFilePath, usbDriveLabel);

            if (success)
            {
                Console.WriteLine("File copied successfully to UX drive.");
                SetTextAndStartTimer("File copied successfully to UX.");
            }
            else
            {
                Console.WriteLine("Failed to copy the file to the UX drive.");
                SetTextAndStartTimer("Failed to copy the file to the UX.");
            }
          }
        //-----------------
        //-----------------
        private void btn_TriggerBootloader_Click(object sender, EventArgs e)
        {
            // Each status call replaces the previous one within this handler and restarts the
            // timer.
            SetTextAndStartTimer("Searching for connected device.");
            string desiredDescription = "USB Serial Device";

            string comPort = FindComPortByDescription(desiredDescription);
            if (comPort != null)
            {
                // Use the COM port in your further processing
                Console.WriteLine("COM Port: " + comPort);
                SetTextAndStartTimer("COM Port: " + comPort);
            }
            else
            {
                // Handle the case where the COM port is not found
                Console.WriteLine("COM Port not found.");
                SetTextAndStartTimer("COM Port not found.");
            }
            // The reset runs even when no port was found and comPort is null. Its return value
            // alone picks the final message.
            bool resetSuccess = ResetArduinoBootloader(comPort);

            if (resetSuccess)
            {
                Console.WriteLine("UX bootloader triggered successfully.");
                SetTextAndStartTimer("UX bootloader triggered successfully.");
            }
            else
            {
                Console.WriteLine("Failed to trigger the UX bootloader.");
                SetTextAndStartTimer("Failed to trigger the UX bootloader.");
            }
        }
        //-----------------
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on a thread-pool thread. ReadExisting takes whatever bytes have arrived so far,
            // so a reply may span several events; the close is queued after the first one.
            string data = serialPort.ReadExisting();
            UpdateTextBox(data);
            // BeginInvoke queues CloseSerialPort on the UI thread without waiting, so this handler
            // returns at once.
            BeginInvoke(new Action(CloseSerialPort));
        }
        private void CloseSerialPort()
        {
            // The IsOpen guard makes this a no-op on a closed port, so both the Close button and
            // the data handler can call it in any order.
            if (serialPort.IsOpen)
            {
                serialPort.DtrEnable = false;
                serialPort.Close();
            }
        }
        /// <summary>
        /// Called off the UI thread from DataReceived. The InvokeRequired branch reposts the call
        /// to the UI thread. There the text is shown, kept for 3000 ms by awaiting Task.Delay
        /// without blocking the thread, and then cleared.
        /// </summary>
        private async void UpdateTextBox(string text)
        {
            if (textBox1.InvokeRequired)
            {
                // textBox1 and textBox_CheckFW are both created in InitializeComponent on the
                // form's thread, so testing one and invoking on the other reach the same thread.
                textBox_CheckFW.BeginInvoke(new Action<string>(UpdateTextBox), text);
            }
            else
            {
                textBox_CheckFW.Text = text;
                await Task.Delay(3000); // Wait for 3 seconds
                textBox_CheckFW.Clear();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            textBox_Info.Clear();
            timer.Stop();
        }

        private void SetTextAndStartTimer(string text)
        {
            // Stopping before Start restarts the interval, so the newest message always gets a
            // full 3000 ms before Timer_Tick clears it.
            timer.Stop();
            textBox_Info.Text = text;
            timer.Start();
        }
        //-----------------Check FW
        private void btn_CheckFW_Click(object sender, EventArgs e)
        {

            // This check sends "INFO\n"; the VxT check sends "INFO\r" on the same port.
            string message = "INFO\n";
            string desiredDescription = "USB Serial Device";

            string comPort = FindComPortByDescription(desiredDescription);
            // When no port is found, comPort is null and concatenation turns it into empty text,
            // giving "Checking .".
            textBox_CheckFW.Text = "Checking " + comPort + ".";
            if (comPort != null)
            {
                // Use the COM port in your further processing
                Console.WriteLine("COM Port: " + comPort);
                // The shared port is opened and left open here. It closes when DataReceived fires
                // or the Close Com Port button is pressed; until then a further check shows "COM
                // port is already open.".
                if (!serialPort.IsOpen)
                {
                    try
                    {
                        // PortName can only be changed while the port is closed, which the IsOpen
                        // test above ensures.
                        serialPort.PortName = comPort;
                        serialPort.DtrEnable = true;
                        serialPort.Open();
                        serialPort.Write(message);

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error opening COM port: " + ex.Message);
                    }
                }
                else
                {
                    MessageBox.Show("COM port is already open.");
                }
            }
            else
            {
                // Handle the case where the COM port is not found
                Console.WriteLine("COM Port not found.");
            }
        }

        //-----------------Testing the UART FTDI driver
        public static void SearchSerialUARTs()
        {
            try
            {
                // Lists every device in the Ports class and writes its caption, description,
                // device ID and hardware IDs to the console.
                string query = "SELECT * FROM Win32_PnPEntity WHERE PNPClass='Ports'";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection queryCollection = searcher.Get();

                foreach (ManagementObject queryObj in queryCollection)
                {
                    // A null property makes ToString throw. The outer catch then logs once and
                    // ends the listing for all remaining devices.
                    string deviceName = queryObj["Caption"].ToString();
                    string deviceDescription = queryObj["Description"].ToString();
                    string deviceID = queryObj["DeviceID"].ToString();

                    Console.WriteLine("Device Name: " + deviceName);
                    Console.WriteLine("Device Description: " + deviceDescription);
                    Console.WriteLine("Device ID: " + deviceID);

                    // HardwareID is a string array; null or empty arrays print no header.
                    string[] hardwareIDs = (string[])queryObj["HardwareID"];

                    if (hardwareIDs != null && hardwareIDs.Length > 0)
                    {
                        Console.WriteLine("Hardware ID(s):");
                        foreach (string hardwareID in hardwareIDs)
                        {
                            Console.WriteLine(hardwareID);
                        }
                    }

                    Console.WriteLine();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Same sequence as btn_TriggerBootloader_Click, with VXT wording in the messages.
        /// </summary>
        private void BTN_VxT_bootloader_Click(object sender, EventArgs e)
        {
            SetTextAndStartTimer("Searching for connected device.");
            string desiredDescription = "USB Serial Device";

            string comPort = FindComPortByDescription(desiredDescription);
            if (comPort != null)
            {
                // Use the COM port in your further processing
                Console.WriteLine("COM Port: " + comPort);
                SetTextAndStartTimer("COM Port: " + comPort);
            }
            else
            {
                // Handle the case where the COM port is not found
                Console.WriteLine("COM Port not found.");
                SetTextAndStartTimer("COM Port not found.");
            }
            bool resetSuccess = ResetArduinoBootloader(comPort);

            if (resetSuccess)
            {
                Console.WriteLine("VXT bootloader triggered successfully.");
                SetTextAndStartTimer("VXT bootloader triggered successfully.");
            }
            else
            {
                Console.WriteLine("Failed to trigger the VXT bootloader.");
                SetTextAndStartTimer("Failed to trigger the VXT bootloader.");
            }
        }
        //--------------------------------

        
        private void BTN_VxT_Load_firmware_Click(object sender, EventArgs e)
        {
        
            // Writes to the same drive label as the UX buttons, so whichever device currently
            // exposes that label receives this file.
            string sourceFilePath = "C:\\Users\\devuser\\OneDrive - BraleVel\\01 - ABC - Research\\04 - ABNET to miniTX\\Firmware\\ABNET2VxT_rp2040\\ABNET2VxT_v3.3\\ABNET2VxT_v3.3.ino.uf2";
            string usbDriveLabel = "RPI-RP2";
            SetTextAndStartTimer("Copying firmware to VXT.");
            bool success = CopyFileToUsbDrive(sourceFilePath, usbDriveLabel);

            if (success)
            {
                Console.WriteLine("File copied successfully to VXT drive.");
                SetTextAndStartTimer("File copied successfully to VXT.");
            }
            else
            {
                Console.WriteLine("Failed to copy the file to the VXT drive.");
                SetTextAndStartTimer("Failed to copy the file to the VXT.");
            }
        

        }
        //-----------------
        //------------------Check VxT firmware
        private void btn_VxT_CheckFW_Click(object sender, EventArgs e)
        {
            // Apart from the "\r" terminator, same as btn_CheckFW_Click. It shares serialPort and
            // its DataReceived handler, so the reply shows in textBox_CheckFW.
            string message = "INFO\r";
            string desiredDescription = "USB Serial Device";

            string comPort = FindComPortByDescription(desiredDescription);
            textBox_CheckFW.Text = "Checking " + comPort + ".";
            if (comPort != null)
            {
               
                // Use the COM port in your further processing
                Console.WriteLine("COM Port: " + comPort);
                if (!serialPort.IsOpen)
                {
                    try
                    {
                        serialPort.PortName = comPort;
                        serialPort.DtrEnable = true;
                        serialPort.Open();
                        serialPort.Write(message);
                        
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error opening COM port: " + ex.Message);
                    }
                }
                else
                {
                    MessageBox.Show("COM port is already open.");
                }
            }
            else
            {
                // Handle the case where the COM port is not found
                Console.WriteLine("COM Port not found.");
            }
        }


        /// <summary>
        /// Scans every ready drive's volume label, repeating every 100 ms until a match or until
        /// the elapsed time reaches the timeout; 5000 ms allows about 50 scans. A timeout of zero
        /// or less, including the default -1, skips the loop and returns false at once. Blocks the
        /// calling thread throughout.
        /// </summary>
        public static bool IsDriveConnected(string driveName, int timeoutMilliseconds = -1)
        {
            DateTime startTime = DateTime.Now;

            while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMilliseconds)
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in allDrives)
                {
                    if (drive.IsReady && drive.VolumeLabel == driveName)
                    {
                        return true;
                    }
                }

                Thread.Sleep(100);
            }

            return false; // Drive not found within the specified timeout
        }

        /// <summary>
        /// Finds the port, resets it, and on success waits up to 5000 ms for the drive label, all
        /// on the UI thread. The outcome is reported only as status text; callers get no result
        /// back.
        /// </summary>
        private void TriggerBootloader(string usbDriveLabel)
        {
            int timeoutMilliseconds = 5000; // Timeout in milliseconds

            SetTextAndStartTimer("Searching for connected device.");
            string desiredDescription = "USB Serial Device";

            string comPort = FindComPortByDescription(desiredDescription);
            if (comPort != null)
            {
                // Use the COM port in your further processing
                Console.WriteLine("COM Port: " + comPort);
                SetTextAndStartTimer("COM Port: " + comPort);
            }
            else
            {
                // Handle the case where the COM port is not found
                Console.WriteLine("COM Port not found.");
                SetTextAndStartTimer("COM Port not found.");
            }
            bool resetSuccess = ResetArduinoBootloader(comPort);

            if (resetSuccess)
            {
                Console.WriteLine("UX bootloader triggered successfully.");
                SetTextAndStartTimer("UX bootloader triggered successfully.");
                // Check if the drive is connected with the specified timer

                bool driveConnected = IsDriveConnected(usbDriveLabel, timeoutMilliseconds);
                
                // Perform further actions based on the drive connectivity status
                if (driveConnected)
                {
                    SetTextAndStartTimer("USB Drive is connected!");
                }
                else
                {
                    SetTextAndStartTimer("USB Drive is not connected or timed out.");
                }
            }
            else
            {
                Console.WriteLine("Failed to trigger the UX bootloader.");
                SetTextAndStartTimer("Failed to trigger the UX bootloader.");
            }
        }
        //-----------------
        private void btnProgramUX_Click(object sender, EventArgs e)
        {
            // FirmwareFilename is null before any Browse and empty after a cancel;
            // IsNullOrWhiteSpace catches both.
            string sourceFilePath = FirmwareFilename;
            if (string.IsNullOrWhiteSpace(sourceFilePath))
            {
                SetTextAndStartTimer("No file selected.");
            }
            else
            {
                string usbDriveLabel = "RPI-RP2";

                // The copy runs after TriggerBootloader returns, whether or not the drive
                // appeared. If it did not, CopyFileToUsbDrive finds no matching drive and returns
                // false.
                TriggerBootloader(usbDriveLabel);
                SetTextAndStartTimer("Copying firmware to UX.");
                bool success = CopyFileToUsbDrive(sourceFilePath, usbDriveLabel);

                if (success)
                {
                    Console.WriteLine("File copied successfully to UX drive.");
                    SetTextAndStartTimer("File copied successfully to UX.");
                }
                else
                {
                    Console.WriteLine("Failed to copy the file to the UX drive.");
                    SetTextAndStartTimer("Failed to copy the file to the UX.");
                }
            }
        }

        //-------------
        private void btnClosePort_Click(object sender, EventArgs e)
        {
            // Closes only the shared Check FW port; serialPort1 is not touched.
            CloseSerialPort();
            textBox_CheckFW.Text = " ";
        }

        //----------------
        protected override void Dispose(bool disposing)
        {
            // The components container disposes only what the designer registered in it. The
            // serialPort and timer created outside InitializeComponent are not part of it, so
            // they are disposed here.
            if (disposing && (components != null))
            {
                components.Dispose();
                serialPort.Dispose();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the form's controls. The five Click handlers attached here are those
        /// of btnProgramUX, btn_Browse, btn_CheckFW, btnClosePort and but_About. cboPORT, btnOPEN,
        /// textBox1, richTextBox1 and textBox_ConnectedUX sit directly on the form, outside the
        /// group boxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ZenleTor));
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.timerSEND = new System.Windows.Forms.Timer(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.StatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnProgramUX = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox_Info = new System.Windows.Forms.TextBox();
            this.textBox_CheckFW = new System.Windows.Forms.TextBox();
            this.btn_Browse = new System.Windows.Forms.Button();
            this.btn_CheckFW = new System.Windows.Forms.Button();
            this.textBox_FileName = new System.Windows.Forms.TextBox();
            this.btnClosePort = new System.Windows.Forms.Button();
            this.but_About = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.cboPORT = new System.Windows.Forms.ComboBox();
            this.btnOPEN = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.textBox_ConnectedUX = new System.Windows.Forms.TextBox();
            this.statusStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StatusLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 709);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Padding = new System.Windows.Forms.Padding(2, 0, 21, 0);
            this.statusStrip1.Size = new System.Drawing.Size(831, 32);
            this.statusStrip1.TabIndex = 16;
            this.statusStrip1.Text = "BraleVel";
            // 
            // StatusLabel
            // 
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(179, 25);
            this.StatusLabel.Text = "toolStripStatusLabel1";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.groupBox2);
            this.groupBox1.Controls.Add(this.btnClosePort);
            this.groupBox1.Controls.Add(this.but_About);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(18, 18);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.groupBox1.Size = new System.Drawing.Size(806, 674);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "UX Firmware Updater";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.btnProgramUX);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.textBox_Info);
            this.groupBox2.Controls.Add(this.textBox_CheckFW);
            this.groupBox2.Controls.Add(this.btn_Browse);
            this.groupBox2.Controls.Add(this.btn_CheckFW);
            this.groupBox2.Controls.Add(this.textBox_FileName);
            this.groupBox2.Location = new System.Drawing.Point(14, 46);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(785, 484);
            this.groupBox2.TabIndex = 27;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "UX revH";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(725, 72);
            this.label1.TabIndex = 34;
            this.label1.Text = "This software allows you to update the firmware on UX units with serial number hi" +
    "gher than UX20230800157. ";
            // 
            // btnProgramUX
            // 
            this.btnProgramUX.Location = new System.Drawing.Point(17, 256);
            this.btnProgramUX.Name = "btnProgramUX";
            this.btnProgramUX.Size = new System.Drawing.Size(210, 84);
            this.btnProgramUX.TabIndex = 33;
            this.btnProgramUX.Text = "Program UX Firmware";
            this.btnProgramUX.UseVisualStyleBackColor = true;
            this.btnProgramUX.Click += new System.EventHandler(this.btnProgramUX_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 158);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(223, 27);
            this.label3.TabIndex = 32;
            this.label3.Text = "Select Firmware file";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(78, 427);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(52, 27);
            this.label2.TabIndex = 28;
            this.label2.Text = "Info";
            // 
            // textBox_Info
            // 
            this.textBox_Info.Location = new System.Drawing.Point(162, 424);
            this.textBox_Info.Name = "textBox_Info";
            this.textBox_Info.Size = new System.Drawing.Size(566, 35);
            this.textBox_Info.TabIndex = 31;
            // 
            // textBox_CheckFW
            // 
            this.textBox_CheckFW.Location = new System.Drawing.Point(162, 363);
            this.textBox_CheckFW.Name = "textBox_CheckFW";
            this.textBox_CheckFW.Size = new System.Drawing.Size(566, 35);
            this.textBox_CheckFW.TabIndex = 30;
            // 
            // btn_Browse
            // 
            this.btn_Browse.Location = new System.Drawing.Point(614, 182);
            this.btn_Browse.Name = "btn_Browse";
            this.btn_Browse.Size = new System.Drawing.Size(161, 44);
            this.btn_Browse.TabIndex = 23;
            this.btn_Browse.Text = "Browse";
            this.btn_Browse.UseVisualStyleBackColor = true;
            this.btn_Browse.Click += new System.EventHandler(this.btn_Browse_Click);
            // 
            // btn_CheckFW
            // 
            this.btn_CheckFW.Font = new System.Drawing.Font("Arial", 10F);
            this.btn_CheckFW.Location = new System.Drawing.Point(612, 277);
            this.btn_CheckFW.Name = "btn_CheckFW";
            this.btn_CheckFW.Size = new System.Drawing.Size(161, 43);
            this.btn_CheckFW.TabIndex = 29;
            this.btn_CheckFW.Text = "Check FW";
            this.btn_CheckFW.UseVisualStyleBackColor = true;
            this.btn_CheckFW.Click += new System.EventHandler(this.btn_CheckFW_Click);
            // 
            // textBox_FileName
            // 
            this.textBox_FileName.Location = new System.Drawing.Point(17, 188);
            this.textBox_FileName.Name = "textBox_FileName";
            this.textBox_FileName.Size = new System.Drawing.Size(589, 35);
            this.textBox_FileName.TabIndex = 22;
            // 
            // btnClosePort
            // 
            this.btnClosePort.Location = new System.Drawing.Point(46, 602);
            this.btnClosePort.Name = "btnClosePort";
            this.btnClosePort.Size = new System.Drawing.Size(203, 48);
            this.btnClosePort.TabIndex = 28;
            this.btnClosePort.Text = "Close Com Port";
            this.btnClosePort.UseVisualStyleBackColor = true;
            this.btnClosePort.Click += new System.EventHandler(this.btnClosePort_Click);
            // 
            // but_About
            // 
            this.but_About.Location = new System.Drawing.Point(444, 602);
            this.but_About.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.but_About.Name = "but_About";
            this.but_About.Size = new System.Drawing.Size(158, 48);
            this.but_About.TabIndex = 19;
            this.but_About.Text = "About";
            this.but_About.UseVisualStyleBackColor = true;
            this.but_About.Click += new System.EventHandler(this.but_About_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new System.Drawing.Point(628, 539);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(159, 111);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 18;
            this.pictureBox1.TabStop = false;
            // 
            // cboPORT
            // 
            this.cboPORT.FormattingEnabled = true;
            this.cboPORT.Location = new System.Drawing.Point(32, 520);
            this.cboPORT.Name = "cboPORT";
            this.cboPORT.Size = new System.Drawing.Size(302, 28);
            this.cboPORT.TabIndex = 17;
            // 
            // btnOPEN
            // 
            this.btnOPEN.Location = new System.Drawing.Point(390, 524);
            this.btnOPEN.Name = "btnOPEN";
            this.btnOPEN.Size = new System.Drawing.Size(112, 39);
            this.btnOPEN.TabIndex = 18;
            this.btnOPEN.Text = "Open";
            this.btnOPEN.UseVisualStyleBackColor = true;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(34, 582);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(382, 26);
            this.textBox1.TabIndex = 19;
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(38, 634);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(377, 34);
            this.richTextBox1.TabIndex = 20;
            this.richTextBox1.Text = "";
            // 
            // textBox_ConnectedUX
            // 
            this.textBox_ConnectedUX.Location = new System.Drawing.Point(462, 642);
            this.textBox_ConnectedUX.Name = "textBox_ConnectedUX";
            this.textBox_ConnectedUX.Size = new System.Drawing.Size(324, 26);
            this.textBox_ConnectedUX.TabIndex = 26;
            // 
            // ZenleTor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(831, 741);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.textBox_ConnectedUX);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.btnOPEN);
            this.Controls.Add(this.cboPORT);
            this.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "ZenleTor";
            this.Text = "AB UX Updater";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Designer port, registered in components. Only btnOPEN_Click opens and closes it, at 1200
        /// baud.
        /// </summary>
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Timer timerSEND;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel StatusLabel;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnProgramUX;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox_Info;
        private System.Windows.Forms.TextBox textBox_CheckFW;
        private System.Windows.Forms.Button btn_Browse;
        private System.Windows.Forms.Button btn_CheckFW;
        private System.Windows.Forms.TextBox textBox_FileName;
        private System.Windows.Forms.Button but_About;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ComboBox cboPORT;
        private System.Windows.Forms.Button btnOPEN;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.TextBox textBox_ConnectedUX;
        private System.Windows.Forms.Button btnClosePort;

    
        /// <summary>
        /// Port shared by both Check FW handlers, SerialPort_DataReceived, CloseSerialPort and the
        /// Close button. It is set to 9600 baud in the constructor and disposed in Dispose.
        /// </summary>
        private SerialPort serialPort;

        
        /// <summary>
        /// Status timer created outside InitializeComponent, so Dispose releases it explicitly.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private string currentText = string.Empty; // Store the current text being displayed

        ////For UX1
        private string FirmwareFilename;
        //Windows10: Arduino Leonardo
        //Windows11: USB Serial Device
        private string revC_DeviceDescriptor = "Arduino Leonardo";
        private string revF_DeviceDescriptor = "";
        private string revH_DeviceDescriptor = "USB Serial Device";
    }
}
