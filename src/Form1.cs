/*
 * Launches a chosen program with an argument string from a background thread, and ends that
 * program when Stop is pressed or the form is disposed. Start calls ControlProcess, which creates
 * one worker thread. The worker reads the two text boxes, starts the Process, and then sleeps in a
 * loop until the thread is aborted. The abort lands in the worker's finally block, which kills and
 * disposes the process. The browse buttons fill the text boxes and share lastDirectory as the
 * dialogs' starting folder.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProcessSample
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button buttonFileDialog2;
		private System.Windows.Forms.Button buttonFileDialog1;
		private System.Windows.Forms.Label labelOption;
		private System.Windows.Forms.TextBox textBoxProgram;
		private System.Windows.Forms.Label labelProgram;
		private System.Windows.Forms.Button buttonStart;
		private System.Windows.Forms.Button buttonStop;
		private System.Windows.Forms.TextBox textBoxArgument;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Each worker assigns the Process it creates here, and otherwise uses its own local
        /// reference.
        /// </summary>
        private Process extProcess = null;
        /// <summary>
        /// Null means no worker is running, and ControlProcess creates a worker only in that state.
        /// </summary>
        private Thread extThread = null;

        private const string DefaultProgram = @"C:\Program Files\Internet Explorer\IEXPLORE.EXE";
        private const string DefaultArgument = @"http://www.sample-site.example/";
        private const char Separator = '\t';

        /// <summary>
        /// Starting folder for both browse dialogs; it becomes the folder part of the last file
        /// picked in either one.
        /// </summary>
        private string lastDirectory = @"C:\Program Files\Internet Explorer\";

		public Form1()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

            this.textBoxProgram.Text = DefaultProgram;
            this.textBoxArgument.Text = DefaultArgument;
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            // プロセスを停止する
            ControlProcess(false);

			// ControlProcess(false) above runs whether or not disposing is true, so closing the
			// form aborts any worker and, through its finally block, kills the launched program.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// start=true with no worker creates and starts one; start=false with a worker aborts it
        /// and clears the field. The other two combinations do nothing, so a second Start or Stop
        /// in a row is ignored.
        /// </summary>
        private void ControlProcess(bool start)
        {
            if (!start && extThread != null)
            {
                // 解放
                extThread.Abort();
                extThread = null;
            }
            else if (start && extThread == null)
            {
                extThread = new Thread(new ThreadStart(ProcessWorker));
                extThread.Start();
            }
        }

        private void ProcessWorker()
        {
            // The text boxes are read once when the thread begins, so later edits don't affect a
            // program that is already running.
            string program = this.textBoxProgram.Text;
            string argument = this.textBoxArgument.Text;
            // This worker's own program. After a Stop, a new Start's worker sets extProcess anew.
            Process process = null;
            try
            {
                // プロセスを起動する
                process = extProcess = new Process();
                extProcess.StartInfo.FileName = program;
                extProcess.StartInfo.Arguments = argument;
                extProcess.Start();
                // ループ
                while (true)
                {
                    // The loop only keeps the thread alive so that Abort has somewhere to land,
                    // which leads into the finally block below.
                    Thread.Sleep(100);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // The program did not start: tell the user and swap the buttons back.
                this.BeginInvoke(new MethodInvoker(delegate
                {
                    // Runs on the UI thread through BeginInvoke, so Start is re-enabled and Stop
                    // disabled before the error text is shown.
                    buttonStop_Click(this, EventArgs.Empty);
                    MessageBox.Show(this, ex.Message);
                }));
            }
            finally
            {
                // process is null here only if an exception occurred before the Process object
                // was created.
                if (process != null)
                {
                    // Abort raises ThreadAbortException inside the sleep loop, and this finally
                    // block then kills the started program. Stopping the worker thread is
                    // therefore what ends the external process. Kill throws for a program that
                    // never started or has already ended, and there is nothing to kill then.
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    process.Dispose();
                }
                // After a Stop, extThread is null or already a new Start's worker, which is left alone.
                if (extThread == Thread.CurrentThread)
                {
                    extThread.Abort();
                    extThread = null;
                }
            }
        }

		private void buttonFileDialog1_Click(object sender, System.EventArgs e)
		{
			// ダイアログクラスの設定
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.InitialDirectory = Application.StartupPath;
			dialog.Filter = "exe files (*.exe)|*.exe|all files (*.*)|*.*";
			dialog.FilterIndex = 1;
			dialog.RestoreDirectory = true;
			dialog.Multiselect = false;
			// The StartupPath set above is used only when lastDirectory is empty.
			if (lastDirectory != "") dialog.InitialDirectory = lastDirectory;

			// モーダルダイアログを開く
			if (dialog.ShowDialog() == DialogResult.OK)
			{
                // コントロールのプロパティを変更する
                textBoxProgram.Text = dialog.FileName;
                // The greedy first group runs up to the last backslash, so "C:\Tools\app.exe"
                // gives "C:\Tools"; with no backslash the match fails and lastDirectory is kept.
                Match match = Regex.Match(dialog.FileName, @"(.*)\\(.*)$");
                if (match.Success) lastDirectory = match.Groups[1].Value;
            }
        }

        private void buttonFileDialog2_Click(object sender, System.EventArgs e)
        {
            // ダイアログクラスの設定
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.InitialDirectory = Application.StartupPath;
            dialog.Filter = "all files (*.*)|*.*";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;
            dialog.Multiselect = false;
            if (lastDirectory != "") dialog.InitialDirectory = lastDirectory;

            // モーダルダイアログを開く
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // コントロールのプロパティを変更する
                textBoxArgument.Text = dialog.FileName;
                // Same split as the program dialog, so both dialogs open where the user last
                // picked a file.
                Match match = Regex.Match(dialog.FileName, @"(.*)\\(.*)$");
                if (match.Success) lastDirectory = match.Groups[1].Value;
            }
        }

		private void buttonStart_Click(object sender, System.EventArgs e)
		{
            ControlProcess(true);
            // The buttons are swapped so only Stop is available while a worker exists; the
            // designer starts Stop disabled to match.
            this.buttonStart.Enabled = false;
            this.buttonStop.Enabled = true;
        }

		private void buttonStop_Click(object sender, System.EventArgs e)
		{
            ControlProcess(false);
            this.buttonStart.Enabled = true;
            this.buttonStop.Enabled = false;
        }

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.buttonFileDialog2 = new System.Windows.Forms.Button();
            this.buttonFileDialog1 = new System.Windows.Forms.Button();
            this.textBoxArgument = new System.Windows.Forms.TextBox();
            this.labelOption = new System.Windows.Forms.Label();
            this.textBoxProgram = new System.Windows.Forms.TextBox();
            this.labelProgram = new System.Windows.Forms.Label();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonFileDialog2
            // 
            this.buttonFileDialog2.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonFileDialog2.Location = new System.Drawing.Point(248, 56);
            this.buttonFileDialog2.Name = "buttonFileDialog2";
            this.buttonFileDialog2.Size = new System.Drawing.Size(56, 23);
            this.buttonFileDialog2.TabIndex = 18;
            this.buttonFileDialog2.Text = "参照";
            this.buttonFileDialog2.Click += new System.EventHandler(this.buttonFileDialog2_Click);
            // 
            // buttonFileDialog1
            // 
            this.buttonFileDialog1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonFileDialog1.Location = new System.Drawing.Point(248, 16);
            this.buttonFileDialog1.Name = "buttonFileDialog1";
            this.buttonFileDialog1.Size = new System.Drawing.Size(56, 23);
            this.buttonFileDialog1.TabIndex = 17;
            this.buttonFileDialog1.Text = "参照";
            this.buttonFileDialog1.Click += new System.EventHandler(this.buttonFileDialog1_Click);
            // 
            // textBoxArgument
            // 
            this.textBoxArgument.Location = new System.Drawing.Point(62, 56);
            this.textBoxArgument.Name = "textBoxArgument";
            this.textBoxArgument.Size = new System.Drawing.Size(160, 19);
            this.textBoxArgument.TabIndex = 16;
            this.textBoxArgument.Text = "";
            // 
            // labelOption
            // 
            this.labelOption.Location = new System.Drawing.Point(16, 56);
            this.labelOption.Name = "labelOption";
            this.labelOption.Size = new System.Drawing.Size(34, 16);
            this.labelOption.TabIndex = 15;
            this.labelOption.Text = "引数:";
            // 
            // textBoxProgram
            // 
            this.textBoxProgram.Location = new System.Drawing.Point(62, 16);
            this.textBoxProgram.Name = "textBoxProgram";
            this.textBoxProgram.Size = new System.Drawing.Size(160, 19);
            this.textBoxProgram.TabIndex = 14;
            this.textBoxProgram.Text = "";
            // 
            // labelProgram
            // 
            this.labelProgram.Location = new System.Drawing.Point(8, 16);
            this.labelProgram.Name = "labelProgram";
            this.labelProgram.Size = new System.Drawing.Size(56, 16);
            this.labelProgram.TabIndex = 13;
            this.labelProgram.Text = "プログラム:";
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(48, 104);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(80, 24);
            this.buttonStart.TabIndex = 19;
            this.buttonStart.Text = "プロセス起動";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Enabled = false;
            this.buttonStop.Location = new System.Drawing.Point(168, 104);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(80, 24);
            this.buttonStop.TabIndex = 20;
            this.buttonStop.Text = "プロセス終了";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.ClientSize = new System.Drawing.Size(320, 134);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.buttonStop,
                                                                          this.buttonStart,
                                                                          this.buttonFileDialog2,
                                                                          this.buttonFileDialog1,
                                                                          this.textBoxArgument,
                                                                          this.labelOption,
                                                                          this.textBoxProgram,
                                                                          this.labelProgram});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Form1";
            this.Text = "ProcessSample";
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Blocks until the form closes; Dispose then stops any running worker.
			Application.Run(new Form1());
		}
	}
}
