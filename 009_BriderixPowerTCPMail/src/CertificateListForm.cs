using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Briderix.PowerTCP.Mail
{
	/// <summary>
	/// Lists the certificates of a store and returns the one picked.
	/// </summary>
	public class CertificateListForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.ListBox lstCertificates;
		private ArrayList certificates = new ArrayList();
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Lists every certificate of the current user's Mail store.
		/// </summary>
		public CertificateListForm() : this(false, false, CertificateStoreLocation.CurrentUser, CertificateStoreName.Mail)
		{
		}

		/// <summary>
		/// Lists the certificates of the store; emailOnly leaves out those without an e-mail
		/// address, encryptOnly those whose key may not encipher a message key.
		/// </summary>
		public CertificateListForm(bool emailOnly, bool encryptOnly, CertificateStoreLocation location,
					CertificateStoreName name)
		{
			InitializeComponent();
			foreach (Certificate cert in new CertificateStore(location, name).Certificates)
			{
				if (emailOnly && cert.EmailAddress.Trim().Length == 0)
					continue;
				if (encryptOnly && (cert.KeyUsage & KeyUsage.KeyEncipherment) == 0)
					continue;
				// List items and certificates share indexes, as in SMimeForm.
				certificates.Add(cert);
				lstCertificates.Items.Add(cert.Name + " <" + cert.EmailAddress + ">");
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.cmdCancel = new System.Windows.Forms.Button();
			this.cmdOK = new System.Windows.Forms.Button();
			this.lstCertificates = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// cmdCancel
			// 
			this.cmdCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(254, 160);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.TabIndex = 2;
			this.cmdCancel.Text = "Cancel";
			// 
			// cmdOK
			// 
			this.cmdOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.cmdOK.Enabled = false;
			this.cmdOK.Location = new System.Drawing.Point(168, 160);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.TabIndex = 1;
			this.cmdOK.Text = "OK";
			// 
			// lstCertificates
			// 
			this.lstCertificates.Location = new System.Drawing.Point(9, 8);
			this.lstCertificates.Name = "lstCertificates";
			this.lstCertificates.Size = new System.Drawing.Size(320, 142);
			this.lstCertificates.TabIndex = 0;
			this.lstCertificates.SelectedIndexChanged += new System.EventHandler(this.lstCertificates_SelectedIndexChanged);
			// 
			// CertificateListForm
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(338, 192);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lstCertificates,
																		  this.cmdOK,
																		  this.cmdCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CertificateListForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Certificate";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The certificate picked, or null while none is.
		/// </summary>
		public Certificate SelectedCertificate
		{
			get {return (lstCertificates.SelectedIndex < 0) ? null : (Certificate) certificates[lstCertificates.SelectedIndex];}
		}

		private void lstCertificates_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// OK closes the list only with a certificate picked, as the callers read it.
			cmdOK.Enabled = lstCertificates.SelectedIndex >= 0;
		}
	}
}
