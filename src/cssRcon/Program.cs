using System;
using System.Windows.Forms;

namespace cssRcon
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
