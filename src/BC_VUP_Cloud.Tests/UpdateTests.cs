/*
 * Runs the program's Main in process against the FTP fixture and a scanner script (scanner.py)
 * that listens on Port. An Application.Idle handler finds the message box that ends each run. It
 * records the box's text, the dialog's stage label and its two progress bars, then closes the box
 * so Main can return. Each test first writes the firmware files it needs into Served, some altered
 * on purpose, and then checks the exit code, the recorded texts and the line the scanner prints.
 * xUnit builds a new instance for each test, so each test starts its own scanner, and Dispose
 * kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Calvelin.Scaner.SS;
using Xunit;

namespace BC_VUP_Cloud.Tests
{
    /// <summary>
    /// Firmware updates through the program's own start, against the FTP and scanner stand-ins.
    /// </summary>
    [Collection("StandIns")]
    public class UpdateTests : IDisposable
    {
        readonly StandIns StandIns;
        /// <summary>
        /// The same path goes to scanner.py and, as Main's second argument, becomes the program's
        /// port; Main also saves it to the ComPort setting.
        /// </summary>
        readonly string Port = Path.Combine(Path.GetTempPath(), "bc_vup_cloud-tests", "scanner");
        Process Scanner;

        // What the dialog showed when the message box that ends it opened
        string Message;
        string Stage;
        int[] Bars;

        public UpdateTests(StandIns standIns)
        {
            StandIns = standIns;
        }

        public void Dispose()
        {
            Scanner.Kill();
        }

        void StartScanner(string options)
        {
            Scanner = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(StandIns.Stubs, "scanner.py") + "\" \"" + Port + "\" " + options) { UseShellExecute = false, RedirectStandardOutput = true });
            // This blocks until the script prints its first line, so the run starts only once the
            // scanner is ready; the line itself is not used.
            Scanner.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Runs the program's start with the firmware and the stand-in's port, and closes the message box that ends it.
        /// </summary>
        int Run(string firmware)
        {
            EventHandler idle = (sender, e) =>
            {
                // The array copy is needed because closing a form changes OpenForms while it is
                // being walked.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // The box is matched by type name, and its text is read by reflection from the
                    // non-public field msgbox_text, so this relies on those names in the Windows
                    // Forms implementation in use.
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        Message = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        // Single throws unless exactly one WritingDialogbox is open, so the box
                        // must appear while the dialog is still shown.
                        Form dialog = Application.OpenForms.OfType<WritingDialogbox>().Single();
                        Stage = dialog.Controls["labelStage"].Text;
                        Bars = new[] { ((ProgressBar)dialog.Controls["progressBarTotal"]).Value, ((ProgressBar)dialog.Controls["progressBarStage"]).Value };
                        // Closing the box lets MessageBox.Show return, so the dialog can end and
                        // Main can return its exit code.
                        form.Close();
                    }
                }
            };
            Application.Idle += idle;
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "bc_vup_cloud-tests", "download", firmware);
                // The assembly that holds DEFINE has Program.Main as its entry point, and its
                // return value is 0 or 1. The path only puts the firmware name under a temp
                // download folder; the firmware files themselves are placed in Served on the
                // server.
                return (int)typeof(DEFINE).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { path, Port } });
            }
            finally
            {
                // Removing the handler in finally keeps it from catching boxes in later runs, even
                // when Main throws.
                Application.Idle -= idle;
            }
        }

        [Theory]
        [InlineData("SCX200_V1_02_03.scn", "")]
        [InlineData("SCX200_V1_02_03.scn", "--power-on")]
        [InlineData("SCX200_V1_02_13.scn", "")]
        [InlineData("SCX200_V1_02_04.bin", "")]
        public void UpdateFinishes(string firmware, string options)
        {
            // A text firmware that ends in a blank line
            File.WriteAllText(Path.Combine(StandIns.Served, "SCX200_V1_02_13.scn"), File.ReadAllText(Path.Combine(StandIns.Served, "SCX200_V1_02_03.scn")) + "\r\n");
            // Every case expects the same 2048 bytes and sum, so a .scn, a .scn with an extra
            // blank line and the .bin all send the same data.
            StartScanner(options);

            Assert.Equal(0, Run(firmware));
            Assert.Equal("Finished updating the SCX200 firmware.\nPlease turn off the scanner and remove the cable.", Message);
            Assert.Equal("Finished", Stage);
            Assert.Equal(new[] { 100, 100 }, Bars);
            Assert.Equal("received 2048 data bytes, sum FC00", Scanner.StandardOutput.ReadLine());
        }

        [Fact]
        public void BinWithoutFooterIsSentWhole()
        {
            // A model whose bin files have no footer: all the file is sent, and its last block is shorter than the 256 bytes between ACKs
            File.WriteAllText(Path.Combine(StandIns.Served, "SCX210.bcvup"), "FooterSize\t0\r\n");
            byte[] bin = File.ReadAllBytes(Path.Combine(StandIns.Served, "SCX200_V1_02_04.bin"));
            File.WriteAllBytes(Path.Combine(StandIns.Served, "SCX210_V1_00_00.bin"), bin);
            StartScanner("--model SCX210");

            Assert.Equal(0, Run("SCX210_V1_00_00.bin"));
            // The sum is the byte total masked to 16 bits and shown as four hex digits. For SCX200
            // the same bin sends 2048 bytes with a FooterSize of 64, so 2112 here shows that the
            // 64 footer bytes are sent too.
            Assert.Equal("received 2112 data bytes, sum " + (bin.Sum(b => b) & 0xFFFF).ToString("X4"), Scanner.StandardOutput.ReadLine());
        }

        [Fact]
        public void FirmwareMissingOnTheServerFailsTheDownload()
        {
            StartScanner("");

            // The run fails in stage 0, so the label still shows the first stage title and the
            // message ends with the download footer.
            Assert.Equal(1, Run("SCX200_V9_09_09.scn"));
            Assert.Equal(usscMessage.StageTitleMessage[0], Stage);
            Assert.StartsWith("Updating firmware failed.\n\n", Message);
            Assert.EndsWith("\n\n" + usscMessage.StageErrorFooter[0], Message);
        }

        [Theory]
        [InlineData("SCX200_V1_02_03.scn", "--model SCX300", null, 1)]
        [InlineData("SCX200_V1_02_03.scn", "--off", usscMsgId.RemoteNoResponse, 1)]
        [InlineData("SCX200_V9_00_00.bin", "", usscMsgId.BrokenBinFile, 2)]
        [InlineData("SCX200_V9_00_00.scn", "", usscMsgId.ErrorChecksum, 4)]
        public void UpdateFails(string firmware, string options, usscMsgId? id, int stage)
        {
            // Firmware files on the server that don't fit: the bin's footer names SCX300, the S0 record a wrong sum
            byte[] bin = File.ReadAllBytes(Path.Combine(StandIns.Served, "SCX200_V1_02_04.bin"));
            // This writes "SCX300", each byte XORed with 0x55, over the bytes that start 40 from
            // the end of the bin.
            Encoding.ASCII.GetBytes("SCX300").Select(c => (byte)(c ^ 0x55)).ToArray().CopyTo(bin, bin.Length - 40);
            File.WriteAllBytes(Path.Combine(StandIns.Served, "SCX200_V9_00_00.bin"), bin);
            string[] scn = File.ReadAllLines(Path.Combine(StandIns.Served, "SCX200_V1_02_03.scn"));
            // Only the first line changes, which turns the copied .scn into the file with the
            // wrong sum.
            scn[0] = scn[0].Replace("FC0078", "FC0177");
            File.WriteAllLines(Path.Combine(StandIns.Served, "SCX200_V9_00_00.scn"), scn);
            StartScanner(options);

            Assert.Equal(1, Run(firmware));
            // With no message id, the case is the model mismatch. For example,
            // GetMismatchFirmwareMessage("SCX300", "SCX200") gives "The connected scanner is
            // SCX300, but the firmware is for SCX200.".
            string reason = (id == null) ? usscMessage.GetMismatchFirmwareMessage("SCX300", "SCX200") : usscMessage.GetMessage(id.Value);
            Assert.StartsWith("Updating firmware failed.\n\n" + reason, Message);
            // The stage picks the footer. For ErrorChecksum, stage 4 gives "The written firmware
            // could not be checked." followed by a blank line and szRecovery.
            string footer = usscMessage.StageErrorFooter[stage];
            if (id != null)
            {
                // The recovery instruction follows from the erase stage on, and when no scanner answered
                footer = usscMessage.MakeRecoveryMessage(footer, new bvcProperty().szRecovery);
            }
            Assert.EndsWith("\n\n" + footer, Message);
        }
    }
}
