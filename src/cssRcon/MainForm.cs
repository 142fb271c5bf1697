using System;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace cssRcon
{
    public class MainForm : Form
    {
        internal TextBox address = new TextBox { Text = "127.0.0.1" };
        internal NumericUpDown port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 27015 };
        internal TextBox password = new TextBox { PasswordChar = '*' };
        internal Button connect = new Button { Text = "Connect" };
        internal Button disconnect = new Button { Text = "Disconnect" };
        internal TextBox command = new TextBox { Width = 300 };
        internal Button send = new Button { Text = "Send" };
        internal TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private CSSRcon rcon;

        public MainForm()
        {
            this.Text = typeof(MainForm).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            this.Size = new System.Drawing.Size(640, 480);
            FlowLayoutPanel server = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            server.Controls.AddRange(new Control[] { this.address, this.port, this.password, this.connect, this.disconnect });
            FlowLayoutPanel commandRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            commandRow.Controls.AddRange(new Control[] { this.command, this.send });
            // The filling control goes first, so that the rows docked to the top are laid out before it.
            this.Controls.AddRange(new Control[] { this.output, commandRow, server });
            this.AcceptButton = this.send;
            this.connect.Click += this.Connect;
            this.disconnect.Click += (sender, e) => this.rcon.Disconnect();
            this.send.Click += this.Send;
            this.rcon = this.NewRcon();
        }

        private CSSRcon NewRcon()
        {
            CSSRcon rcon = new CSSRcon();
            StringOutput print = line => this.ExecuteThreadSafe(() => this.Print(line));
            rcon.ServerOutput += print;
            rcon.Errors += print;
            rcon.ConnectionSuccess += success =>
            {
                if (success)
                {
                    this.ExecuteThreadSafe(() => this.Print(CSSRcon.ConnectionSuccessString));
                }
            };
            return rcon;
        }

        private void Connect(object sender, EventArgs e)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(this.address.Text, out ip))
            {
                this.Print(CSSRcon.ConnectionFailedString);
                return;
            }
            // A CSSRcon keeps its socket for life, so each connection needs a new one.
            CSSRcon rcon = this.rcon = this.NewRcon();
            IPEndPoint endpoint = new IPEndPoint(ip, (int)this.port.Value);
            string password = this.password.Text;
            this.RunInBackground(() => rcon.Connect(endpoint, password));
        }

        private void Send(object sender, EventArgs e)
        {
            CSSRcon rcon = this.rcon;
            string command = this.command.Text;
            this.RunInBackground(() =>
            {
                if (rcon.ServerCommand(command))
                {
                    string[] lines = rcon.Result;
                    this.ExecuteThreadSafe(() => Array.ForEach(lines, this.Print));
                }
            });
        }

        // Each call to the server waits a second or more, so it runs off the UI thread.
        private void RunInBackground(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Print(string line)
        {
            this.output.AppendText(line + Environment.NewLine);
        }
    }
}
