/*
 * Shows a borderless, always-on-top dialog that reports two prerequisite results: a .NET Framework
 * check and a connectivity check against a configured service. The constructor takes both results
 * and the config settings. It replaces the designer's default error text and icons with success or
 * unknown states, and fills the text placeholders with the part of the service URL before its
 * first slash. Non-production settings also reveal the rest of the URL. Since the form has no
 * title bar, a left press on the form or on any non-button control starts a window drag.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace FENVITIX.PrerequisiteChecker
{
	public class TestReportForm : Form
	{
		[DllImport("user32.dll")]
		private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
		[DllImport("user32.dll")]
		private static extern bool ReleaseCapture();

        private const string				MSG_TEST_SUCCESSFUL = "Test successful";
        private const string				MSG_NO_INTERNET_CONNECTION = "No internet connection detected";
        private const int					WM_NCLBUTTONDOWN = 0xA1;
		private const int					HT_CAPTION = 0x2;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox _picMain;
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.Label _lblTestEnvironmentDetails;
		private System.Windows.Forms.Label _lblTestEnvironment;
		private System.Windows.Forms.Label _lblIntro;
		private System.Windows.Forms.Label _lblConnectivityTest;
		private System.Windows.Forms.Label _lblConnectivityTestDetails;
		private System.Windows.Forms.Label _lblNetFrameworkTest;
		private System.Windows.Forms.Label _lblNetFrameworkTestDetails;
		private System.Windows.Forms.Label _lblContactInfo;
		private System.Windows.Forms.PictureBox _picConnectivityTest;
		private System.Windows.Forms.PictureBox _picNetFrameworkTest;


		/// <summary>
		/// A null connectivity result means no internet connection was found and shows the Help
		/// icon. False keeps the designer's Error icon and fills the failure template with the
		/// domain.
		/// </summary>
		internal TestReportForm(bool isNetFrameworkTestOK, bool? isConnectivityTestOK, Program.ConfigSettings configSettings)
		{
			this.InitializeComponent();

			_picMain.BackColor = System.Drawing.Color.White;
			_picConnectivityTest.SizeMode = PictureBoxSizeMode.StretchImage;
			_picNetFrameworkTest.SizeMode = PictureBoxSizeMode.StretchImage;

			// The red label and the URL path appear only outside production. For "abc/def/g" the
			// path shown is "/def/g".
			_lblTestEnvironment.Visible = !configSettings.IsProductionEnvironment;
			_lblTestEnvironmentDetails.Visible = !configSettings.IsProductionEnvironment;
			if (!configSettings.IsProductionEnvironment)
			{
				_lblTestEnvironmentDetails.Text = GetSoftwareServicePath(configSettings.SoftwareServiceUrl);
			}

			// When the check fails, the designer's Error icon and "not installed" text are left as
			// they are.
			if (isNetFrameworkTestOK)
			{
				_lblNetFrameworkTestDetails.Text = MSG_TEST_SUCCESSFUL;
				_picNetFrameworkTest.Image = global::FENVITIX.PrerequisiteChecker.Properties.Resources.Check;
			}

			// This relies on the designer text still holding its {0} placeholder, so the
			// formatting must run only once per label.
			_lblConnectivityTest.Text = string.Format(_lblConnectivityTest.Text, GetSoftwareServiceDomain(configSettings.SoftwareServiceUrl));
			if (!isConnectivityTestOK.HasValue)
			{
				_lblConnectivityTestDetails.Text = MSG_NO_INTERNET_CONNECTION;
				_picConnectivityTest.Image = global::FENVITIX.PrerequisiteChecker.Properties.Resources.Help;
			}
			else if (isConnectivityTestOK.Value)
			{
				_lblConnectivityTestDetails.Text = MSG_TEST_SUCCESSFUL;
				_picConnectivityTest.Image = global::FENVITIX.PrerequisiteChecker.Properties.Resources.Check;
			}
			else
			{
				_lblConnectivityTestDetails.Text = string.Format(_lblConnectivityTestDetails.Text, GetSoftwareServiceDomain(configSettings.SoftwareServiceUrl));
			}

			this.MouseDown += new MouseEventHandler(OnControlMouseDown);
			// Buttons are skipped so that clicking OK still closes the dialog instead of starting
			// a drag.
			foreach (Control control in Controls)
			{
				if (!(control is Button)) {
					control.MouseDown += new MouseEventHandler(OnControlMouseDown);
				}
			}
		}

		/// <summary>
		/// Paints a vertical gradient from lighter to darker blue over the client area. A drawing
		/// failure is traced and swallowed, leaving the background unpainted.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs args)
		{
			try
			{
				using (LinearGradientBrush brush = new LinearGradientBrush(
					this.ClientRectangle,
					System.Drawing.Color.FromArgb(64, 102, 178),
					System.Drawing.Color.FromArgb(0, 51, 153),
					90))
				{
					args.Graphics.FillRectangle(brush, this.ClientRectangle);
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Releasing capture and then posting a non-client press on the caption makes Windows run
		/// its normal title-bar move loop.
		/// </summary>
		private void OnControlMouseDown(object sender, MouseEventArgs args)
		{
			if (args.Button == MouseButtons.Left)
			{
				ReleaseCapture();
				SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
			}
		}

		/// <summary>
		/// Takes everything before the first slash. "abc/def/g" gives "abc", and a string with no
		/// slash is returned whole.
		/// </summary>
		private string GetSoftwareServiceDomain(string softwareServiceUrl)
		{
			int index = softwareServiceUrl.IndexOf("/");
			return index < 0 ? softwareServiceUrl : softwareServiceUrl.Substring(0, index);
		}

		/// <summary>
		/// Takes everything from the first slash onwards, including the slash, or empty when there
		/// is none.
		/// </summary>
		private string GetSoftwareServicePath(string softwareServiceUrl)
		{
			int index = softwareServiceUrl.IndexOf("/");
			return index < 0 ? string.Empty : softwareServiceUrl.Substring(index);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestReportForm));
			this._btnOK = new System.Windows.Forms.Button();
			this._lblTestEnvironmentDetails = new System.Windows.Forms.Label();
			this._lblTestEnvironment = new System.Windows.Forms.Label();
			this._lblIntro = new System.Windows.Forms.Label();
			this._lblConnectivityTest = new System.Windows.Forms.Label();
			this._lblConnectivityTestDetails = new System.Windows.Forms.Label();
			this._lblNetFrameworkTest = new System.Windows.Forms.Label();
			this._lblNetFrameworkTestDetails = new System.Windows.Forms.Label();
			this._lblContactInfo = new System.Windows.Forms.Label();
			this._picNetFrameworkTest = new System.Windows.Forms.PictureBox();
			this._picConnectivityTest = new System.Windows.Forms.PictureBox();
			this._picMain = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this._picNetFrameworkTest)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._picConnectivityTest)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._picMain)).BeginInit();
			this.SuspendLayout();
			// 
			// _btnOK
			// 
			this._btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._btnOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnOK.Location = new System.Drawing.Point(450, 305);
			this._btnOK.Name = "_btnOK";
			this._btnOK.Size = new System.Drawing.Size(75, 23);
			this._btnOK.TabIndex = 1;
			this._btnOK.TabStop = false;
			this._btnOK.Text = "OK";
			this._btnOK.UseVisualStyleBackColor = true;
			// 
			// _lblTestEnvironmentDetails
			// 
			this._lblTestEnvironmentDetails.BackColor = System.Drawing.Color.White;
			this._lblTestEnvironmentDetails.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblTestEnvironmentDetails.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblTestEnvironmentDetails.Location = new System.Drawing.Point(144, 81);
			this._lblTestEnvironmentDetails.Name = "_lblTestEnvironmentDetails";
			this._lblTestEnvironmentDetails.Size = new System.Drawing.Size(134, 15);
			this._lblTestEnvironmentDetails.TabIndex = 13;
			this._lblTestEnvironmentDetails.Text = "[...]";
			// 
			// _lblTestEnvironment
			// 
			this._lblTestEnvironment.BackColor = System.Drawing.Color.White;
			this._lblTestEnvironment.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblTestEnvironment.ForeColor = System.Drawing.Color.Red;
			this._lblTestEnvironment.Location = new System.Drawing.Point(28, 81);
			this._lblTestEnvironment.Name = "_lblTestEnvironment";
			this._lblTestEnvironment.Size = new System.Drawing.Size(118, 16);
			this._lblTestEnvironment.TabIndex = 12;
			this._lblTestEnvironment.Text = "Test Environment:";
			this._lblTestEnvironment.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// _lblIntro
			// 
			this._lblIntro.BackColor = System.Drawing.Color.White;
			this._lblIntro.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblIntro.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblIntro.Location = new System.Drawing.Point(41, 101);
			this._lblIntro.Name = "_lblIntro";
			this._lblIntro.Size = new System.Drawing.Size(481, 16);
			this._lblIntro.TabIndex = 2;
			this._lblIntro.Text = "This tool checks prerequisites to run ZXpress. We have detected the following:";
			// 
			// _lblConnectivityTest
			// 
			this._lblConnectivityTest.BackColor = System.Drawing.Color.White;
			this._lblConnectivityTest.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblConnectivityTest.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblConnectivityTest.Location = new System.Drawing.Point(80, 126);
			this._lblConnectivityTest.Name = "_lblConnectivityTest";
			this._lblConnectivityTest.Size = new System.Drawing.Size(421, 15);
			this._lblConnectivityTest.TabIndex = 3;
			this._lblConnectivityTest.Text = "Connectivity test ({0})";
			// 
			// _lblConnectivityTestDetails
			// 
			this._lblConnectivityTestDetails.BackColor = System.Drawing.Color.White;
			this._lblConnectivityTestDetails.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblConnectivityTestDetails.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblConnectivityTestDetails.Location = new System.Drawing.Point(80, 145);
			this._lblConnectivityTestDetails.Name = "_lblConnectivityTestDetails";
			this._lblConnectivityTestDetails.Size = new System.Drawing.Size(421, 49);
			this._lblConnectivityTestDetails.TabIndex = 4;
			this._lblConnectivityTestDetails.Text = "ZXpress cannot connect to the web address (domain) {0}. Your proxy and/or firewall" +
				" rules will need to be updated to ensure you can connect to this domain.";
			// 
			// _lblNetFrameworkTest
			// 
			this._lblNetFrameworkTest.BackColor = System.Drawing.Color.White;
			this._lblNetFrameworkTest.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblNetFrameworkTest.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblNetFrameworkTest.Location = new System.Drawing.Point(80, 204);
			this._lblNetFrameworkTest.Name = "_lblNetFrameworkTest";
			this._lblNetFrameworkTest.Size = new System.Drawing.Size(421, 15);
			this._lblNetFrameworkTest.TabIndex = 5;
			this._lblNetFrameworkTest.Text = ".NET Framework 3.5 or above";
			// 
			// _lblNetFrameworkTestDetails
			// 
			this._lblNetFrameworkTestDetails.BackColor = System.Drawing.Color.White;
			this._lblNetFrameworkTestDetails.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblNetFrameworkTestDetails.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblNetFrameworkTestDetails.Location = new System.Drawing.Point(80, 220);
			this._lblNetFrameworkTestDetails.Name = "_lblNetFrameworkTestDetails";
			this._lblNetFrameworkTestDetails.Size = new System.Drawing.Size(421, 18);
			this._lblNetFrameworkTestDetails.TabIndex = 6;
			this._lblNetFrameworkTestDetails.Text = ".NET Framework 3.5 or above is not installed on this computer.";
			// 
			// _lblContactInfo
			// 
			this._lblContactInfo.BackColor = System.Drawing.Color.White;
			this._lblContactInfo.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._lblContactInfo.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this._lblContactInfo.Location = new System.Drawing.Point(41, 255);
			this._lblContactInfo.Name = "_lblContactInfo";
			this._lblContactInfo.Size = new System.Drawing.Size(477, 32);
			this._lblContactInfo.TabIndex = 7;
			this._lblContactInfo.Text = "Please contact your IT Support Team, or if you require further information conta" +
				"ct Northwind Helpdesk on 0000 000 000";
			// 
			// _picNetFrameworkTest
			// 
			this._picNetFrameworkTest.BackColor = System.Drawing.Color.White;
			this._picNetFrameworkTest.Image = global::FENVITIX.PrerequisiteChecker.Properties.Resources.Error;
			this._picNetFrameworkTest.Location = new System.Drawing.Point(45, 203);
			this._picNetFrameworkTest.Name = "_picNetFrameworkTest";
			this._picNetFrameworkTest.Size = new System.Drawing.Size(24, 24);
			this._picNetFrameworkTest.TabIndex = 9;
			this._picNetFrameworkTest.TabStop = false;
			// 
			// _picConnectivityTest
			// 
			this._picConnectivityTest.BackColor = System.Drawing.Color.White;
			this._picConnectivityTest.Image = global::FENVITIX.PrerequisiteChecker.Properties.Resources.Error;
			this._picConnectivityTest.Location = new System.Drawing.Point(45, 127);
			this._picConnectivityTest.Name = "_picConnectivityTest";
			this._picConnectivityTest.Size = new System.Drawing.Size(24, 24);
			this._picConnectivityTest.TabIndex = 8;
			this._picConnectivityTest.TabStop = false;
			// 
			// _picMain
			// 
			this._picMain.BackColor = System.Drawing.Color.White;
			this._picMain.BackgroundImage = global::FENVITIX.PrerequisiteChecker.Properties.Resources.Splash;
			this._picMain.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._picMain.Dock = System.Windows.Forms.DockStyle.Top;
			this._picMain.Location = new System.Drawing.Point(5, 5);
			this._picMain.Name = "_picMain";
			this._picMain.Size = new System.Drawing.Size(530, 292);
			this._picMain.TabIndex = 0;
			this._picMain.TabStop = false;
			// 
			// TestReportForm
			// 
			this.AcceptButton = this._btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._btnOK;
			this.ClientSize = new System.Drawing.Size(540, 339);
			this.Controls.Add(this._lblTestEnvironmentDetails);
			this.Controls.Add(this._lblTestEnvironment);
			this.Controls.Add(this._picNetFrameworkTest);
			this.Controls.Add(this._picConnectivityTest);
			this.Controls.Add(this._lblContactInfo);
			this.Controls.Add(this._lblNetFrameworkTestDetails);
			this.Controls.Add(this._lblNetFrameworkTest);
			this.Controls.Add(this._lblConnectivityTestDetails);
			this.Controls.Add(this._lblConnectivityTest);
			this.Controls.Add(this._lblIntro);
			this.Controls.Add(this._btnOK);
			this.Controls.Add(this._picMain);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "TestReportForm";
			this.Padding = new System.Windows.Forms.Padding(5, 5, 5, 0);
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Prerequisite Check";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this._picNetFrameworkTest)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._picConnectivityTest)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._picMain)).EndInit();
			this.ResumeLayout(false);

		}
	}
}
