/*
 * Shows a generation's progress in a non-modal window while the work runs on the UI thread. Each
 * update method calls Application.DoEvents, so the window repaints and a Cancel click is handled
 * between steps. The Cancel button and the close box set one cancelled flag. ShowStatus clears it
 * and StatusIsCancelled reports it, so cancelling takes effect only where callers poll.
 * ExecuteSend runs a shell command and passes its output lines from the reader threads to the UI
 * thread through a queue; bare percentage lines move the progress bar and other lines go to the
 * log. ExecuteCommand returns a program's output as text, and ShowPrompt asks a question with
 * buttons the caller supplies.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DORLERO
{
    /// <summary>
    /// The status window of a generation: status line, log, progress, Cancel,
    /// prompts and runs of external commands.
    /// </summary>
    public partial class AGPStatus : Form
    {
        #region Fields

        private readonly Label lblStatus;
        private readonly ProgressBar progress;
        private readonly TextBox txtLog;
        private readonly Button btnCancel;
        /// <summary>
        /// Set by the Cancel button or the close box and cleared only by ShowStatus.
        /// </summary>
        private bool cancelled = false;

        /// <summary>
        /// Removes ANSI colour sequences such as ESC[32m that command-line tools print, so they do
        /// not show up as stray characters in the log.
        /// </summary>
        private static readonly Regex AnsiColor = new Regex("\u001b\\[[0-9;]*m", RegexOptions.Compiled);
        /// <summary>
        /// Matches a line that holds only a number of up to three digits and a percent sign, with
        /// spaces allowed around it; "999%" also matches and SetProgress clamps it.
        /// </summary>
        private static readonly Regex Percent = new Regex("^\\s*(\\d{1,3})%\\s*$", RegexOptions.Compiled);

        #endregion

        #region Constructor

        public AGPStatus()
        {
            Text = string.Empty;
            ClientSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 24;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.AutoEllipsis = true;
            lblStatus.Text = string.Empty;

            progress = new ProgressBar();
            progress.Dock = DockStyle.Top;
            progress.Height = 18;
            progress.Minimum = 0;
            progress.Maximum = 100;
            progress.Value = 0;

            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.WordWrap = true;
            txtLog.Font = new Font(FontFamily.GenericMonospace, 9f);
            txtLog.MaxLength = 0;

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(90, 26);
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.Click += delegate { cancelled = true; };

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 36;
            // At this point bottom still has the Panel default width, not the form's. Because the
            // button is added with a Top|Right anchor, its 8-pixel right margin is kept when
            // docking later stretches the panel to the form's width.
            btnCancel.Location = new Point(bottom.Width - btnCancel.Width - 8, 5);
            bottom.Controls.Add(btnCancel);

            // Fill control first so that it takes the remaining space
            Controls.Add(txtLog);
            Controls.Add(bottom);
            Controls.Add(progress);
            // The label is added last, so it is docked first and sits above the progress bar.
            Controls.Add(lblStatus);

            FormClosing += AGPStatus_FormClosing;
        }

        #endregion

        #region Window

        private void AGPStatus_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When the user closes the window it is only hidden and a cancel is flagged, so the
            // form stays usable for the next run and a running generation stops at its next poll;
            // closes for other reasons go ahead.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                cancelled = true;
                e.Cancel = true;
                Hide();
            }
        }

        public void ShowStatus(IntPtr owner, string title)
        {
            Text = title;
            // Clearing the flag here keeps a cancel from an earlier run from stopping the new one.
            cancelled = false;
            if (!Visible) Show();
            Application.DoEvents();
        }

        public void DispStatus(string text)
        {
            lblStatus.Text = text;
            Application.DoEvents();
        }

        public void CloseStatus()
        {
            lblStatus.Text = string.Empty;
            progress.Value = 0;
        }

        public void SendMessage(string text, bool isError)
        {
            // Every line break becomes CRLF for the TextBox, so a\nb\r\n becomes a\r\nb\r\n;
            // turning CRLF into LF first keeps an existing CRLF from becoming CR CR LF.
            string norm = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            txtLog.AppendText(norm);
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
            (isError ? Console.Error : Console.Out).Write(text.Replace("\r\n", Environment.NewLine));
            Application.DoEvents();
        }

        public bool StatusIsCancelled()
        {
            // Pumping messages first lets a Cancel click still in the queue set the flag before it
            // is read.
            Application.DoEvents();
            return cancelled;
        }

        public void SetProgress(int percent)
        {
            // ProgressBar.Value throws outside 0..100, so 140 is shown as 100 and -5 as 0.
            progress.Value = Math.Max(0, Math.Min(100, percent));
            Application.DoEvents();
        }

        #endregion

        #region Prompt

        public int ShowPrompt(string title, string prompt, string buttons)
        {
            // Holds the zero-based index of the clicked caption: with "Yes, No, All", clicking All
            // gives 2. It stays -1 if the dialog is closed without a button, for example with its
            // close box.
            int result = -1;
            string[] captions = buttons.Split(',');

            using (Form dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.ClientSize = new Size(420, 150);

                Label lbl = new Label();
                lbl.Text = prompt;
                lbl.Location = new Point(12, 12);
                lbl.Size = new Size(396, 90);

                FlowLayoutPanel pnl = new FlowLayoutPanel();
                pnl.FlowDirection = FlowDirection.RightToLeft;
                pnl.Dock = DockStyle.Bottom;
                pnl.Height = 40;
                pnl.Padding = new Padding(6);

                // RightToLeft flow: add in reverse so the first caption is leftmost
                for (int i = captions.Length - 1; i >= 0; i--)
                {
                    // A for loop shares one variable across iterations, so without this copy every
                    // handler would read its final value, -1.
                    int index = i;
                    Button b = new Button();
                    b.Text = captions[i].Trim();
                    b.AutoSize = true;
                    b.MinimumSize = new Size(80, 26);
                    b.Click += delegate
                    {
                        result = index;
                        dlg.DialogResult = DialogResult.OK;
                        dlg.Close();
                    };
                    pnl.Controls.Add(b);
                    if (i == 0)
                    {
                        dlg.AcceptButton = b;
                    }
                }

                dlg.Controls.Add(lbl);
                dlg.Controls.Add(pnl);
                // The status window owns the dialog only while it is visible; otherwise the dialog
                // has no owner.
                dlg.ShowDialog(Visible ? this : null);
            }
            return result;
        }

        #endregion

        #region External commands

        // The callers join folders with "\\"
        private static string FixFolder(string folder)
        {
            // Backslashes become slashes only on systems whose separator is '/'; elsewhere the
            // folder is returned unchanged.
            return (Path.DirectorySeparatorChar == '/') ? folder.Replace('\\', '/') : folder;
        }

        private void HandleOutputLine(string line, bool isError)
        {
            // Example: ESC[33m 42%ESC[0m loses its colour codes, matches Percent and sets the bar
            // to 42 without being logged, while any other line is logged with CRLF.
            string s = AnsiColor.Replace(line, string.Empty);
            Match m = Percent.Match(s);
            if (m.Success)
            {
                SetProgress(int.Parse(m.Groups[1].Value));
                return;
            }
            SendMessage(s + "\r\n", isError);
        }

        public void ExecuteSend(string line, string folder)
        {
            // Output events run on thread-pool threads, but the TextBox may only be touched on the
            // UI thread, so lines wait here until the polling loop drains them.
            ConcurrentQueue<Tuple<string, bool>> queue = new ConcurrentQueue<Tuple<string, bool>>();
            Process p = new Process();
            // The line runs through cmd /c, so shell syntax such as pipes and redirection works.
            ProcessStartInfo psi = new ProcessStartInfo("cmd", "/c " + line);
            string dir = FixFolder(folder);
            if (dir != string.Empty)
            {
                psi.WorkingDirectory = dir;
            }
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            p.StartInfo = psi;
            p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
            {
                // A null Data marks the end of that stream and is not queued.
                if (e.Data != null) queue.Enqueue(Tuple.Create(e.Data, false));
            };
            p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e)
            {
                if (e.Data != null) queue.Enqueue(Tuple.Create(e.Data, true));
            };

            try
            {
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // A failure to start, for example when cmd cannot be found, is logged as an error
                // and the method returns.
                SendMessage(ex.Message + "\r\n", true);
                p.Dispose();
                return;
            }

            Tuple<string, bool> item;
            bool killed = false;
            try
            {
                // Every 20 ms the loop drains queued lines and checks Cancel; a cancel kills the
                // process and leaves the loop.
                while (!p.HasExited)
                {
                    Application.DoEvents();
                    while (queue.TryDequeue(out item))
                    {
                        HandleOutputLine(item.Item1, item.Item2);
                    }
                    Thread.Sleep(20);
                    if (StatusIsCancelled())
                    {
                        try
                        {
                            // Kill can throw if the process has already exited, and that case is
                            // ignored.
                            p.Kill();
                        }
                        catch (Exception)
                        {
                        }
                        killed = true;
                        break;
                    }
                }
                if (!killed)
                {
                    p.WaitForExit(); // flush the async readers
                }
                else
                {
                    // After a kill the wait is limited to two seconds, so a process that does not
                    // end cannot hold the UI.
                    p.WaitForExit(2000);
                }
                // Lines that arrived after the last poll are drained here, so the log ends with
                // the command's final output.
                while (queue.TryDequeue(out item))
                {
                    HandleOutputLine(item.Item1, item.Item2);
                }
                // A non-zero exit code is reported only for runs that were not cancelled.
                if (!killed && p.ExitCode != 0)
                {
                    SendMessage(line + " exited with code " + p.ExitCode + "\r\n", true);
                }
            }
            finally
            {
                p.Dispose();
            }
        }

        public string ExecuteCommand(string line, string folder)
        {
            // The first word is the program
            string[] words = line.Trim().Split(new char[] { ' ' }, 2);
            // The line is split at its first space, so "git rev-parse HEAD" runs git with the
            // arguments "rev-parse HEAD", and no shell is involved.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(words[0], (words.Length > 1) ? words[1] : string.Empty);
                string dir = FixFolder(folder);
                // A missing or empty folder leaves the working directory unchanged.
                if (Directory.Exists(dir))
                {
                    psi.WorkingDirectory = dir;
                }
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                string output;
                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    // Stderr is read and thrown away asynchronously so that the child cannot block
                    // on a full stderr pipe while stdout is read to its end.
                    p.ErrorDataReceived += delegate { };
                    p.Start();
                    p.BeginErrorReadLine();
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }

                StringBuilder sb = new StringBuilder();
                // CRs are dropped and each line is rejoined with CRLF. The empty piece after a
                // final newline is skipped, so a\nb\n gives two lines, not three, and empty output
                // gives an empty string.
                string[] lines = output.Replace("\r", string.Empty).Split('\n');
                int count = lines.Length;
                if (count > 0 && lines[count - 1] == string.Empty)
                {
                    count--;
                }
                for (int i = 0; i < count; i++)
                {
                    sb.Append(lines[i]).Append("\r\n");
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                // Any failure, such as a program that cannot be started, returns an empty string,
                // the same result as a command with no output.
                return string.Empty;
            }
        }

        #endregion
    }
}
