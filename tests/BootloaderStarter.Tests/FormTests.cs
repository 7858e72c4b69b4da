using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using CommShed;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootloaderStarter.Tests
{
    // Each test runs in a folder of its own, which holds the WMI stand-in's instances and the
    // unit stand-in's port link. The port needs the LD_PRELOAD library of the README's command.
    public class FormTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // The form as Program.Main builds it, shown.
        private readonly ZenleTor form = new ZenleTor();
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so each test gets a folder name
        /// of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ux-" + Guid.NewGuid().ToString("N"));
        // What the unit prints and what the Info box shows, in the order they happen.
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Stays null unless the test calls StartUnit; Dispose kills it only if it is still
        /// running.
        /// </summary>
        private Process unit;

        /// <summary>
        /// The folder must exist before it becomes the current directory and the WMI root. DoEvents
        /// after Show lets the messages from showing the form be handled before a test reads its
        /// controls.
        /// </summary>
        public FormTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("WMI_INSTANCES", folder);
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
            if (unit != null && !unit.HasExited)
                unit.Kill();
        }

        /// <summary>
        /// A misspelt name makes GetField return null, so GetValue throws; a field of another type
        /// fails the cast.
        /// </summary>
        private T Get<T>(string field)
        {
            return (T)typeof(ZenleTor).GetField(field, Private).GetValue(form);
        }

        private void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        /// <summary>
        /// The unit's lines arrive on a thread-pool thread while the test thread reads the list,
        /// hence the lock.
        /// </summary>
        private void Log(string line)
        {
            lock (events)
                events.Add(line);
        }

        private bool Logged(string line)
        {
            lock (events)
                return events.Contains(line);
        }

        /// <summary>
        /// Keeps the form's timers, Invoke calls and dialogs running while waiting. On timeout it
        /// returns quietly, so callers assert afterwards; PumpUntil(cond, 5000) gives up after 5000
        /// ms.
        /// </summary>
        private static void PumpUntil(Func<bool> done, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
                Application.DoEvents();
        }

        // Works the modal dialog that the next click opens, from a Timer started before it.
        private void WhenDialogOpens(Action<Form> work)
        {
            // A Forms Timer ticks through the message loop, which the modal dialog's own loop
            // keeps pumping, so it fires while Click is still blocked. It stops before calling
            // work, so work runs once, on the first open form that is not the main one.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (dialog != null)
                {
                    timer.Stop();
                    work(dialog);
                }
            };
            timer.Start();
        }

        // Clicks the button, reads the message box it opens (Mono's) and closes it with OK.
        private string ClickAndReadMessageBox(string button)
        {
            string message = null;
            WhenDialogOpens(dialog =>
            {
                // The box is modal, so this callback sets message before Click returns to the
                // caller below.
                message = (string)dialog.GetType().GetField("msgbox_text", Private).GetValue(dialog);
                dialog.AcceptButton.PerformClick();
            });
            Click(button);
            return message;
        }

        private void StartUnit(string firmware, string port = "COM7")
        {
            // Command line: python3 "<test dir>/ux_device.py" COM7 "<firmware>". The firmware text
            // is what the form later shows as the unit's reply.
            var start = new ProcessStartInfo("python3")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ux_device.py") + "\" " + port + " \"" + firmware + "\"",
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The test writes no device instances for the unit itself, so the entries the form's
            // WMI queries find for its port come from this process.
            start.EnvironmentVariables["WMI_INSTANCES"] = folder;
            unit = Process.Start(start);
            // The handler is attached before BeginOutputReadLine starts reading, so the first line
            // is not missed.
            unit.OutputDataReceived += (s, e) => { if (e.Data != null) Log("unit: " + e.Data); };
            unit.BeginOutputReadLine();
            // The unit's "UX on <port>" line marks it ready. A timeout only ends the wait.
            PumpUntil(() => Logged("unit: UX on " + port));
        }

        [Fact]
        public void StartShowsTitleVersionAndPicture()
        {
            Assert.Equal("AB UX Updater", form.Text);
            Assert.Equal("v" + typeof(ZenleTor).Assembly.GetName().Version, Get<ToolStripStatusLabel>("StatusLabel").Text);
            Assert.NotNull(Get<PictureBox>("pictureBox1").Image);
        }

        [Fact]
        public void CheckFwAsksTheUnitAndShowsItsReply()
        {
            StartUnit("UX FW V28");
            var port = Get<SerialPort>("serialPort");
            var box = Get<TextBox>("textBox_CheckFW");

            Click("btn_CheckFW");
            // Reply bytes waiting in the port's buffer show that the unit has answered.
            PumpUntil(() => port.BytesToRead > 0);
            Assert.True(Logged("unit: got b'INFO\\n'"));
            Assert.True(port.IsOpen);

            // Mono never raises DataReceived on Linux: raise the form's handler from another
            // thread, as the port does on Windows.
            var handler = typeof(ZenleTor).GetMethod("SerialPort_DataReceived", Private);
            // Run on a pool thread, so the handler's hand-off to the UI thread is exercised.
            Task received = Task.Run(() => handler.Invoke(form, new object[] { port, null }));
            // The handler hands the reply and the close to the form's thread.
            PumpUntil(() => received.IsCompleted && !port.IsOpen);
            Assert.Equal("UX FW V28", box.Text.Trim());
            Assert.False(port.IsOpen);
            // Some time after the reply, within 5 s, the box is cleared again.
            PumpUntil(() => box.Text == "", 5000);
            Assert.Equal("", box.Text);
        }

        [Fact]
        public void CheckFwWithNoUnitOpensNoPort()
        {
            Click("btn_CheckFW");
            // With no device instances no port name is found, so the name between "Checking " and
            // "." is empty, unlike "Checking COM12." below.
            Assert.Equal("Checking .", Get<TextBox>("textBox_CheckFW").Text);
            Assert.False(Get<SerialPort>("serialPort").IsOpen);
        }

        [Fact]
        public void CheckFwFindsTheUnitAmongOtherDevices()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Win32_PnPEntity"));
            // Decoys: a COM1 entry and a hub, neither of which may be chosen over the unit's
            // COM12.
            File.WriteAllText(Path.Combine(folder, "Win32_PnPEntity", "COM1"), "Caption=Communications Port (COM1)\n");
            File.WriteAllText(Path.Combine(folder, "Win32_PnPEntity", "HUB"), "Caption=USB Serial Device hub\n");
            StartUnit("UX FW V28", "COM12");

            Click("btn_CheckFW");
            Assert.Equal("Checking COM12.", Get<TextBox>("textBox_CheckFW").Text);
            PumpUntil(() => Logged("unit: got b'INFO\\n'"));
            Assert.True(Logged("unit: got b'INFO\\n'"));
        }

        [Fact]
        public void CheckFwRefusesASecondQueryUntilClosePort()
        {
            StartUnit("UX FW V28");
            Click("btn_CheckFW");
            Assert.True(Get<SerialPort>("serialPort").IsOpen);
            // While the port is open, a second query shows this message instead of opening the
            // port again.
            Assert.Equal("COM port is already open.", ClickAndReadMessageBox("btn_CheckFW"));

            Click("btnClosePort");
            Assert.False(Get<SerialPort>("serialPort").IsOpen);
            // Closing the port leaves a single space in the box, not an empty string.
            Assert.Equal(" ", Get<TextBox>("textBox_CheckFW").Text);
        }

        [Fact]
        public void SearchSerialUARTsPrintsEachPort()
        {
            StartUnit("UX FW V28");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // SearchSerialUARTs writes to Console.Out. The finally block restores it even if the
            // call throws, so later tests don't write into this StringWriter.
            Console.SetOut(output);
            try
            {
                ZenleTor.SearchSerialUARTs();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Only the first seven lines are compared: one device block, with its two hardware IDs
            // from HardwareID[] lines, ending in a blank line.
            Assert.Equal(new[]
            {
                "Device Name: USB Serial Device (COM7)",
                "Device Description: USB Serial Device",
                "Device ID: USB\\VID_2E8A&PID_000A\\COM7",
                "Hardware ID(s):",
                "USB\\VID_2E8A&PID_000A&REV_0100",
                "USB\\VID_2E8A&PID_000A",
                "",
            }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None).Take(7));
        }
    
        [Fact]
        public void BrowseKeepsTheChosenFileAndCancelEmptiesIt()
        {
            string file = Path.Combine(folder, "UX_V28.uf2");
            File.WriteAllText(file, "");
            WhenDialogOpens(dialog =>
            {
                // In Mono's file dialog the name entry is the editable (DropDown) ComboBox; giving
                // it a full path and pressing OK chooses that file.
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                dialog.AcceptButton.PerformClick();
            });
            Click("btn_Browse");
            Assert.Equal("UX_V28.uf2", Get<TextBox>("textBox_FileName").Text);
            // The box shows only the file name, while the field keeps the full path.
            Assert.Equal(file, Get<string>("FirmwareFilename"));

            // Cancelling resets both the box and the field, not just the box.
            WhenDialogOpens(dialog => dialog.CancelButton.PerformClick());
            Click("btn_Browse");
            Assert.Equal("No file selected", Get<TextBox>("textBox_FileName").Text);
            Assert.Equal("", Get<string>("FirmwareFilename"));
        }

        [Fact]
        public void ProgramWithNoFileTouchesNoPortAndTheTimerClearsInfo()
        {
            StartUnit("UX FW V28");
            var info = Get<TextBox>("textBox_Info");

            Click("btnProgramUX");
            // With no file chosen the form reports it and sends the unit nothing: the unit keeps
            // running and logs no request.
            Assert.Equal("No file selected.", info.Text);
            Assert.False(unit.HasExited);
            Assert.DoesNotContain(events, e => e.StartsWith("unit: got"));

            PumpUntil(() => info.Text == "", 5000);
            Assert.Equal("", info.Text);
        }

        [Fact]
        public void ProgramResetsTheUnitThenWaitsForItsDrive()
        {
            StartUnit("UX FW V28");
            string file = Path.Combine(folder, "UX_V28.uf2");
            File.WriteAllText(file, "");
            // The field is set directly to skip the file dialog; an empty file is enough here.
            typeof(ZenleTor).GetField("FirmwareFilename", Private).SetValue(form, file);
            var info = Get<TextBox>("textBox_Info");
            // Info changes go into the same list as the unit's lines, so their order can be
            // checked.
            info.TextChanged += (s, e) => Log("info: " + info.Text);

            Click("btnProgramUX");
            // The unit exits after its 1200 baud touch, which reboots it into the bootloader.
            PumpUntil(() => unit.HasExited && Logged("unit: 1200 baud touch: rebooting into the bootloader"));
            // No RPI-RP2 drive can appear to Mono, so the copy fails after the wait.
            Assert.Equal(new[]
            {
                "info: Searching for connected device.",
                "info: COM Port: COM7",
                "unit: 1200 baud touch: rebooting into the bootloader",
                "info: UX bootloader triggered successfully.",
                "info: USB Drive is not connected or timed out.",
                "info: Copying firmware to UX.",
                "info: Failed to copy the file to the UX.",
            }, events.Skip(1));
        }

        [Fact]
        public void AboutTellsHowToUseTheProgram()
        {
            // Afterwards the form is enabled again and it is the only open form, so the About box
            // has fully closed.
            Assert.Contains("press the 'Program UX Firmware' button", ClickAndReadMessageBox("but_About"));
            Assert.True(form.Enabled);
            Assert.Equal(new Form[] { form }, Application.OpenForms.Cast<Form>());
        }
    }
}
