/*
 * Starts the Windows Forms message loop with the uninstaller window as its main form.
 */
using System;
using System.Windows.Forms;

namespace RentAPhoneSetup {
    static class Program {
        [STAThread]
        static void Main() {
            Application.Run(new UninstallerForm());
        }
    }
}
