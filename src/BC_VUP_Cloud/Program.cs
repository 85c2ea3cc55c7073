/*
 * Entry point. A second argument is saved as the ComPort setting for later runs, and args[0] must
 * be present as the firmware path. The program builds a bvcProperty for that path, loads its
 * settings, adjusts its progress ratio and shows WritingDialogbox modally. DialogResult.OK maps to
 * exit code 0 and any other result to 1.
 */
using System;
using System.Windows.Forms;

using Calvelin.Scaner.SS;

namespace BC_VUP_Cloud
{
    static class Program
    {
        /// <summary>
        /// BC_VUP_Cloud.exe &lt;firmware file&gt; [port]
        /// </summary>
        /// <returns>0 when the update finished, else 1</returns>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 指定されたポートは次回以降も使う
            if (args.Length > 1)
            {
                Properties.Settings.Default.ComPort = args[1];
                // Save writes the port to the user settings, so a later run without a second
                // argument uses it.
                Properties.Settings.Default.Save();
            }

            bvcProperty AppProperty = new bvcProperty();
            AppProperty.PathName = args[0];
            AppProperty.ReadSettingFile();
            AppProperty.AdjustProgressRatio();

            using (WritingDialogbox dialog = new WritingDialogbox(AppProperty))
            {
                return (dialog.ShowDialog() == DialogResult.OK) ? 0 : 1;
            }
        }
    }
}
