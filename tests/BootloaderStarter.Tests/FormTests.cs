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
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ux-" + Guid.NewGuid().ToString("N"));
        // What the unit prints and what the Info box shows, in the order they happen.
        private readonly List<string> events = new List<string>();
        private Process unit;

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

        private T Get<T>(string field)
        {
            return (T)typeof(ZenleTor).GetField(field, Private).GetValue(form);
        }

        private void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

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

        private static void PumpUntil(Func<bool> done, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
                Application.DoEvents();
        }

        private void StartUnit(string firmware)
        {
            var start = new ProcessStartInfo("python3")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ux_device.py") + "\" COM7 \"" + firmware + "\"",
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["WMI_INSTANCES"] = folder;
            unit = Process.Start(start);
            unit.OutputDataReceived += (s, e) => { if (e.Data != null) Log("unit: " + e.Data); };
            unit.BeginOutputReadLine();
            PumpUntil(() => Logged("unit: UX on COM7"));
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
            PumpUntil(() => port.BytesToRead > 0);
            Assert.True(Logged("unit: got b'INFO\\n'"));
            Assert.True(port.IsOpen);

            // Mono never raises DataReceived on Linux: raise the form's handler from another
            // thread, as the port does on Windows.
            var handler = typeof(ZenleTor).GetMethod("SerialPort_DataReceived", Private);
            Task received = Task.Run(() => handler.Invoke(form, new object[] { port, null }));
            PumpUntil(() => received.IsCompleted);
            Assert.Equal("UX FW V28", box.Text.Trim());
            Assert.False(port.IsOpen);
            PumpUntil(() => box.Text == "", 5000);
            Assert.Equal("", box.Text);
        }

        [Fact]
        public void CheckFwWithNoUnitOpensNoPort()
        {
            Click("btn_CheckFW");
            Assert.Equal("Checking .", Get<TextBox>("textBox_CheckFW").Text);
            Assert.False(Get<SerialPort>("serialPort").IsOpen);
        }

        [Fact]
        public void ClosePortClosesAQueryThatGotNoReply()
        {
            StartUnit("UX FW V28");
            Click("btn_CheckFW");
            Assert.True(Get<SerialPort>("serialPort").IsOpen);

            Click("btnClosePort");
            Assert.False(Get<SerialPort>("serialPort").IsOpen);
            Assert.Equal(" ", Get<TextBox>("textBox_CheckFW").Text);
        }

        [Fact]
        public void SearchSerialUARTsPrintsEachPort()
        {
            StartUnit("UX FW V28");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                ZenleTor.SearchSerialUARTs();
            }
            finally
            {
                Console.SetOut(console);
            }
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
    }
}
