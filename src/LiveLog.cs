/*
 * A Windows Forms viewer that shows the log files under modMain.aPath in read-only rich text
 * boxes, one box per tab. Each box's Name picks its file. ProcessLogFile copies that file to a
 * ".wtmp" copy, loads the copy, deletes it and scrolls the box to the bottom. Reloads come from
 * the Refresh button or from a FileSystemWatcher on size changes of "*.log" files, which reloads
 * the box whose name matches the changed file. A resize recomputes the button, tab control and box
 * sizes from the form size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace IxteTix
{
	public class LiveLog : Form
	{
		/// <summary>
		/// Win32 vertical-scroll message, with the scroll codes passed as its wParam by
		/// ScrollToBottom and ScrollReset.
		/// </summary>
		private const int WM_VSCROLL = 277;
		private const int SB_BOTTOM = 7;
		private const int SB_LINEDOWN = 1;
		private const int SB_LINEUP = 0;
		private FileSystemWatcher watcher;
		private Button refresh;
		private RichTextBox jit;
		private RichTextBox debug;
		private TabPage tabPage3;
		private RichTextBox ixtetix;
		private TabPage tabPage2;
		private TabPage tabPage1;
		private TabControl tabControl1;
		[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
		private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

		public LiveLog()
		{
			InitializeComponent();
			Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Running.ico"));
			// If the watcher cannot be created, the exception is swallowed and watcher stays null;
			// the logs then reload only through the Refresh button.
			try
			{
				watcher = new FileSystemWatcher(modMain.aPath, "*.log");
				// With only Size in the filter, Changed fires when a log's length changes, not on
				// timestamp changes alone.
				watcher.NotifyFilter = NotifyFilters.Size;
				watcher.Changed += OnChanged;
				watcher.EnableRaisingEvents = true;
			}
			catch {}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The null check covers a watcher whose creation failed in the constructor.
			if (disposing && watcher != null)
			{
				watcher.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			refresh = new Button();
			tabControl1 = new TabControl();
			tabPage1 = new TabPage();
			ixtetix = new RichTextBox();
			tabPage2 = new TabPage();
			debug = new RichTextBox();
			tabPage3 = new TabPage();
			jit = new RichTextBox();
			tabControl1.SuspendLayout();
			tabPage1.SuspendLayout();
			tabPage2.SuspendLayout();
			tabPage3.SuspendLayout();
			SuspendLayout();
			// 
			// refresh
			// 
			refresh.Location = new Point(258, 285);
			refresh.Name = "refresh";
			refresh.Size = new Size(75, 20);
			refresh.TabIndex = 4;
			refresh.Text = "Refresh";
			refresh.Click += RefreshClick;
			// 
			// tabControl1
			// 
			tabControl1.Controls.Add(tabPage1);
			tabControl1.Controls.Add(tabPage2);
			tabControl1.Controls.Add(tabPage3);
			tabControl1.HotTrack = true;
			tabControl1.Location = new Point(12, 6);
			tabControl1.Name = "tabControl1";
			tabControl1.SelectedIndex = 0;
			tabControl1.Size = new Size(482, 91);
			tabControl1.TabIndex = 5;
			// 
			// tabPage1
			// 
			tabPage1.AutoScroll = true;
			tabPage1.BorderStyle = BorderStyle.Fixed3D;
			tabPage1.Controls.Add(ixtetix);
			tabPage1.Location = new Point(4, 22);
			tabPage1.Name = "tabPage1";
			tabPage1.Size = new Size(474, 65);
			tabPage1.TabIndex = 0;
			tabPage1.Text = "IxteTix Log";
			tabPage1.UseVisualStyleBackColor = true;
			// 
			// ixtetix
			// 
			ixtetix.BackColor = SystemColors.Window;
			ixtetix.Location = new Point(1, 3);
			ixtetix.Name = "ixtetix";
			ixtetix.ReadOnly = true;
			ixtetix.Size = new Size(468, 52);
			ixtetix.TabIndex = 7;
			ixtetix.Text = "";
			// 
			// tabPage2
			// 
			tabPage2.Controls.Add(debug);
			tabPage2.Location = new Point(4, 22);
			tabPage2.Name = "tabPage2";
			tabPage2.Size = new Size(474, 65);
			tabPage2.TabIndex = 1;
			tabPage2.Text = "IxteTix.debug.log";
			tabPage2.UseVisualStyleBackColor = true;
			// 
			// debug
			// 
			debug.BackColor = SystemColors.Window;
			debug.Location = new Point(3, 3);
			debug.Name = "debug";
			debug.ReadOnly = true;
			debug.Size = new Size(468, 62);
			debug.TabIndex = 8;
			debug.Text = "";
			// 
			// tabPage3
			// 
			tabPage3.Controls.Add(jit);
			tabPage3.Location = new Point(4, 22);
			tabPage3.Name = "tabPage3";
			tabPage3.Size = new Size(474, 65);
			tabPage3.TabIndex = 2;
			tabPage3.Text = "JIT Log";
			tabPage3.UseVisualStyleBackColor = true;
			// 
			// jit
			// 
			jit.BackColor = SystemColors.Window;
			jit.Location = new Point(3, 3);
			jit.Name = "jit";
			jit.ReadOnly = true;
			jit.Size = new Size(468, 62);
			jit.TabIndex = 8;
			jit.Text = "";
			// 
			// LiveLog
			// 
			AutoScaleBaseSize = new Size(5, 13);
			CausesValidation = false;
			ClientSize = new Size(602, 486);
			Controls.Add(tabControl1);
			Controls.Add(refresh);
			Name = "LiveLog";
			SizeGripStyle = SizeGripStyle.Show;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "IxteTix Log Viewer";
			Resize += LiveLogResize;
			tabControl1.ResumeLayout(false);
			tabPage1.ResumeLayout(false);
			tabPage2.ResumeLayout(false);
			tabPage3.ResumeLayout(false);
			ResumeLayout(false);
		}
		#endregion

		void RefreshClick(object sender, EventArgs e)
		{
			RefreshDisplay();
		}

		public void RefreshDisplay()
		{
			// Walks every tab page and reloads each RichTextBox found on it.
			foreach (Control control in tabControl1.Controls)
			{
				foreach (Control item in control.Controls)
				{
					if (item is RichTextBox)
					{
						ProcessLogFile((RichTextBox) item);
					}
				}
			}
		}

		void ProcessLogFile(RichTextBox log)
		{
			log.Hide();
			log.ResetText();
			string file = log.Name;
			// Box names map to files: "ixtetix" reads ixtetix.log, "debug" reads ixtetix.debug.log and
			// "jit" reads ixtetix.jit.log.
			if (file != "ixtetix")
			{
				file = "ixtetix." + file;
			}
			// For example, box "debug" reads aPath\ixtetix.debug.log through the copy
			// aPath\ixtetix.debug.log.wtmp.
			string logPath = modMain.aPath + @"\" + file + ".log";
			string tmpLog = logPath + ".wtmp";
			try
			{
				//First copy then delete the log file to release the file handle as the log file is locked by IxteTix
				if (File.Exists(tmpLog)) File.Delete(tmpLog);
				if (File.Exists(logPath)) File.Copy(logPath, tmpLog);
				if (File.Exists(tmpLog))
				{
					log.LoadFile(tmpLog, RichTextBoxStreamType.PlainText);
				}
			}
			catch (Exception)
			{
				// On any failure in the copy or load, the box holds just this message, since its
				// text was reset above.
				log.AppendText(Environment.NewLine + "Unable to view " + file + " at this time.  Please try again in a few seconds.");
			}
			// This runs after a failed load as well, so no stale copy is left for the next call.
			if (File.Exists(tmpLog)) File.Delete(tmpLog);
			log.Show();
			log.BringToFront();
			log.Refresh();
			ScrollToBottom(log);
		}

		void LiveLogResize(object sender, EventArgs e)
		{
			AllResize();
		}

		public void AllResize()
		{
			//position the refresh button
			refresh.Location = new Point((Width - refresh.Width) / 2, Height - 60);
			//reset the size of the tabControl
			tabControl1.Width = Width - 25;
			// Worked example: a form 620 by 520 puts the button at (272, 460). The tab control is
			// then 595 by 445 and each box 575 by 405.
			tabControl1.Height = refresh.Location.Y - 15;
			//resize all of the log windows
			foreach (Control control in tabControl1.Controls)
			{
				foreach (Control item in control.Controls)
				{
					if (item is RichTextBox)
					{
						item.Width = tabControl1.Width - 20;
						item.Height = tabControl1.Height - 40;
						ScrollReset(item);
					}
				}
			}
		}

		private void OnChanged(object source, FileSystemEventArgs e)
		{
			// Events stay off through the five-second wait and the reload, so changes in that span
			// raise no further calls.
			watcher.EnableRaisingEvents = false;
			//wait 5 seconds before reading the log so IxteTix has time to release the file handle
			Thread.Sleep(5000);
			// The last four characters are the ".log" extension, so "ixtetix.debug.log" becomes
			// "ixtetix.debug" to match the name built from each box.
			string file = e.Name.Substring(0, e.Name.Length - 4);
			// A viewer closed during the wait has disposed its boxes and this watcher.
			if (IsDisposed) return;
			// The boxes are reloaded on the viewer's own thread, as the Refresh button does.
			Invoke((MethodInvoker) delegate
			{
				foreach (Control control in tabControl1.Controls)
				{
					foreach (Control item in control.Controls)
					{
						if (item is RichTextBox)
						{
							// Builds the file name the same way ProcessLogFile does, and compares
							// it ignoring case.
							string logName = item.Name == "ixtetix" ? item.Name : "ixtetix." + item.Name;
							if (string.Equals(logName, file, StringComparison.OrdinalIgnoreCase))
							{
								ProcessLogFile((RichTextBox) item);
							}
							// Every box gets this scroll reset, whether or not it was reloaded.
							ScrollReset(item);
						}
					}
				}
			});
			watcher.EnableRaisingEvents = true;
		}

		private void ScrollToBottom(Control controlToScroll)
		{
			// Moves the box to the end of its text so the newest lines are visible.
			SendMessage(controlToScroll.Handle, WM_VSCROLL, (IntPtr) SB_BOTTOM, IntPtr.Zero);
		}

		private void ScrollReset(Control controlToScroll)
		{
			// Scrolls one line up and then one line down, which leaves the view near where it was.
			SendMessage(controlToScroll.Handle, WM_VSCROLL, (IntPtr) SB_LINEUP, IntPtr.Zero);
			SendMessage(controlToScroll.Handle, WM_VSCROLL, (IntPtr) SB_LINEDOWN, IntPtr.Zero);
		}
	}
}
