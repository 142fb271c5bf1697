using System;
using System.Diagnostics;
using System.Windows.Forms;
using cssRcon;
using RconStub;
using Xunit;

namespace cssRcon.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void SignsInAndPrintsACommandsReply()
        {
            RconServer server = new RconServer(0, "secret");
            server.Start();
            using (MainForm form = new MainForm())
            {
                form.Show();
                form.port.Value = server.Port;
                form.password.Text = "secret";
                form.connect.PerformClick();
                this.WaitFor(form, CSSRcon.ConnectionSuccessString);
                form.command.Text = "echo hello";
                form.send.PerformClick();
                this.WaitFor(form, "hello" + Environment.NewLine);
            }
        }

        private void WaitFor(MainForm form, string text)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!form.output.Text.Contains(text))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), form.output.Text);
                Application.DoEvents();
            }
        }
    }
}
