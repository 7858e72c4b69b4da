using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using CommShed;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootloaderStarter.Tests
{
    public class FormTests : IDisposable
    {
        // The form as Program.Main builds it, shown.
        private readonly ZenleTor form = new ZenleTor();

        public FormTests()
        {
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
        }

        private T Get<T>(string field)
        {
            return (T)typeof(ZenleTor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void PumpUntil(Func<bool> done, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
                Application.DoEvents();
        }

        [Fact]
        public void StartShowsTitleVersionAndPicture()
        {
            Assert.Equal("AB UX Updater", form.Text);
            Assert.Equal("v" + typeof(ZenleTor).Assembly.GetName().Version, Get<ToolStripStatusLabel>("StatusLabel").Text);
            Assert.NotNull(Get<PictureBox>("pictureBox1").Image);
        }
    }
}
