/*
 * A wizard page that collects web client install settings. Activate fills the certificate list,
 * CheckInput validates the fields and reports every problem in one message, and DoYourThing copies
 * the values into WebClientSettings. When Global.IgnoreAllChecks is set, Activate, CheckInput and
 * DoYourThing each skip their work. Choosing or clearing a certificate swaps the port between its
 * HTTP and HTTPS defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using InstallWizard.Settings;

namespace InstallWizard.Controls
{
	/// <summary>
	/// Interaction logic for WebClientSettingsControl.xaml
	/// </summary>
	public partial class WebClientSettingsControl : UserControl, IPageControl
	{
		private readonly Regex regex;
		public IPageContainer PageContainer { get; set; }
		public UserControl ThisControl => this;
		public string Title => Global.STR_WEB_CLIENT_SETTINGS;
		public string Headline => Title;

		public WebClientSettingsControl()
		{
			regex = new Regex(Global.STR_REGEX_VALIDATE);
			InitializeComponent();
		}

		public void Activate()
		{
			TbTargetPath.Focus();
			if (Global.IgnoreAllChecks)
				return;

			// The "-" entry at index 0 means no certificate. It is not a CertDetails, so selecting
			// it makes DoYourThing store null and sets the port back to HTTP.
			var items = new List<object>() { "-" };
			items.AddRange(CertDetails.GetCerts());
			CbSslCert.ItemsSource = items;
			CbSslCert.SelectedIndex = 0;
		}

		public bool CheckInput()
		{
			if (Global.IgnoreAllChecks)
				return true;

			var fieldsInvalid = new List<string>();

			if (string.IsNullOrWhiteSpace(TbTargetPath.Text))
				fieldsInvalid.Add(Global.STR_TARGETPATH_EMPTY);
			else if (!Directory.Exists(TbTargetPath.Text))
			{
				// A missing target directory is created here during validation. A null result or
				// any exception counts as failure.
				try
				{
					if (ToolBox.CreateDirectory(TbTargetPath.Text) == null)
						fieldsInvalid.Add(Global.STR_TARGETPATH_NEW_NOT_CREATED);
				}
				catch (Exception)
				{
					fieldsInvalid.Add(Global.STR_TARGETPATH_NEW_NOT_CREATED);
				}
			}

			if (string.IsNullOrWhiteSpace(TbSiteName.Text))
				fieldsInvalid.Add(Global.STR_WEBSITE_EMPTY);

			if (string.IsNullOrWhiteSpace(TbAppPoolName.Text))
				fieldsInvalid.Add(Global.STR_APP_POOL_EMPTY);
			else
			{
				// Check whether application pool is already used
				try
				{
					// A COMException from querying IIS is ignored and the pool name passes. Other
					// exceptions are logged and do not block either.
					using (var serverManager = new Microsoft.Web.Administration.ServerManager())
					{
						var appPoolExists = serverManager.ApplicationPools.Any(x => x.Name == TbAppPoolName.Text);
						if (appPoolExists)
							fieldsInvalid.Add(Global.STR_APP_POOL_ALREADY_EXISTS);
					}
				}
				catch (COMException)
				{
				}
				catch (Exception ex)
				{
					Global.WriteErrorLog(ex);
				}
			}

			if (string.IsNullOrWhiteSpace(TbPort.Text))
				fieldsInvalid.Add(Global.STR_PORT_INVALID);
			else
			{
				int port;
				// The port must parse and lie in 1–65535; for example, "0" and "70000" both fail.
				if (!int.TryParse(TbPort.Text, out port) || port < 1 || port > 65535)
					fieldsInvalid.Add(Global.STR_PORT_INVALID);
			}

			if (fieldsInvalid.Count > 0)
			{
				ToolBox.ShowCheckInputMessageBox(fieldsInvalid.ToArray());
				return false;
			}
			else
				return true;
		}

		public async Task<bool> DoYourThing()
		{
			try
			{
				if (Global.IgnoreAllChecks)
					return true;

				WebClientSettings.InstallWebClient = Global.InstallWebClient = true;
				WebClientSettings.WebsiteName = TbSiteName.Text;
				WebClientSettings.AppPoolName = TbAppPoolName.Text;
				WebClientSettings.TargetPath = TbTargetPath.Text;
				// int.Parse relies on CheckInput having passed first. An unparsable port throws
				// here, is logged, and makes the method return false.
				WebClientSettings.Port = int.Parse(TbPort.Text);
				WebClientSettings.Certificate = CbSslCert.SelectedItem as CertDetails;
				return true;
			}
			catch (Exception ex)
			{
				Global.WriteErrorLog(ex);
				return false;
			}
		}
		
		private void CbSslCert_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var cert = CbSslCert.SelectedItem as CertDetails;
			if (cert != null)
			{
				// Only the exact default values are swapped, so a custom port the user typed is
				// kept.
				if (TbPort.Text == Global.STR_HTTP_PORT)
					TbPort.Text = Global.STR_HTTPS_PORT;
			}
			else
			{
				if (TbPort.Text == Global.STR_HTTPS_PORT)
					TbPort.Text = Global.STR_HTTP_PORT;
			}
		}

		private void TbPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Typed text that matches the pattern is rejected by marking the event handled, so it
			// never reaches the box.
			if (regex.IsMatch(e.Text))
				e.Handled = true;
		}
	}
}
