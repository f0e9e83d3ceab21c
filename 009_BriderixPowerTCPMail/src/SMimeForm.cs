/*
 * Shows a dialog for choosing S/MIME signing and encryption settings and returns the choices
 * through read-only properties. The constructor copies in the caller's values, fills the two
 * method drop-downs, sets the checkboxes from the encoding method, and then runs the checkbox
 * handlers once so the panels' enabled state matches. Each checkbox handler recomputes
 * encodeMethod through getEncodingMethod. The combo handlers store the chosen algorithms, and the
 * context menus add or remove certificates. The caller's encryption ArrayList is the same object
 * that EncryptCerts returns and the menu handlers change, and it is kept index-aligned with the
 * list box.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Briderix.PowerTCP.Mail
{
	public class SMimeForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.CheckBox chkSign;
		private System.Windows.Forms.CheckBox chkSignDetached;
		private System.Windows.Forms.Panel pnlSign;
		private System.Windows.Forms.GroupBox grpSign;
		private System.Windows.Forms.Label lblSigningMethod;
		private System.Windows.Forms.Label lblSignCertificates;
		private System.Windows.Forms.GroupBox grpEncrypt;
		private System.Windows.Forms.Panel pnlEncrypt;
		private System.Windows.Forms.Label lblEncryptCertificates;
		private System.Windows.Forms.Label lblEncryptMethods;
		private System.Windows.Forms.ListBox lstEncryptCertificates;
		private System.Windows.Forms.CheckBox chkEncrypt;
		private System.Windows.Forms.ComboBox cboSignMethod;
		private System.Windows.Forms.ComboBox cboEncryptMethod;
		private System.Windows.Forms.ContextMenu signMenu;
		private System.Windows.Forms.MenuItem mnuSignAdd;
		private System.Windows.Forms.MenuItem mnuSignRemove;
		private System.Windows.Forms.ContextMenu encryptMenu;
		private System.Windows.Forms.MenuItem mnuEncryptAdd;
		private System.Windows.Forms.MenuItem mnuEncryptRemove;
		private System.Windows.Forms.MenuItem mnuEncryptClear;
		private System.Windows.Forms.Label lblInstructions2;
		private System.Windows.Forms.TextBox txtCertificate;
		private EncodingMethod encodeMethod;
		private SigningMethod signMethod;
		private EncryptingMethod encryptMethod;
		private Certificate signCert;
		/// <summary>
		/// Entry i matches list box item i, and mnuEncryptRemove_Click relies on that when it
		/// removes by index.
		/// </summary>
		private ArrayList encryptCerts;
		private System.ComponentModel.Container components = null;

		public SMimeForm(bool useSMime, EncodingMethod encodeMethod, SigningMethod signMethod, 
					Certificate signCert, EncryptingMethod encryptMethod,
					ArrayList encryptCerts)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.encodeMethod = encodeMethod;
			this.signMethod = signMethod;
			this.encryptMethod = encryptMethod;
			if (signCert != null)
				this.signCert = signCert;
			this.encryptCerts = encryptCerts;

			populateDropDowns();
			// When S/MIME is off, both boxes are cleared whatever encodeMethod says.
			if (!useSMime)
			{
				chkSign.Checked = false;
				chkEncrypt.Checked = false;
			}
			else
			{
				// BaseOnly and SignDetached both mean signing without encryption; the detached
				// flag itself is set separately below.
				switch (encodeMethod)
				{
					case EncodingMethod.BaseOnly:
					case EncodingMethod.SignDetached:
						chkSign.Checked = true;
						chkEncrypt.Checked = false;
						break;
					case EncodingMethod.EncryptOnly:
						chkSign.Checked = false;
						chkEncrypt.Checked = true;
						break;
					case EncodingMethod.SignEncrypted:
						chkSign.Checked = true;
						chkEncrypt.Checked = true;
						break;
					default:
						break;
				}
			}
			if (signCert != null)
				txtCertificate.Text = signCert.EmailAddress;
			// encryptCerts must not be null, since it is enumerated here; an empty list just
			// leaves the list box empty.
			foreach (Certificate cert in encryptCerts)
				lstEncryptCertificates.Items.Add(cert.EmailAddress);
			chkSignDetached.Checked = encodeMethod == EncodingMethod.SignDetached;
			//textboxbase changed etc not being run on first checkedchanged event
			chkSign_CheckedChanged(this, null);
			chkEncrypt_CheckedChanged(this, null);

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SMimeForm));
			this.cmdCancel = new System.Windows.Forms.Button();
			this.cmdOK = new System.Windows.Forms.Button();
			this.chkSign = new System.Windows.Forms.CheckBox();
			this.cboSignMethod = new System.Windows.Forms.ComboBox();
			this.chkSignDetached = new System.Windows.Forms.CheckBox();
			this.signMenu = new System.Windows.Forms.ContextMenu();
			this.mnuSignAdd = new System.Windows.Forms.MenuItem();
			this.mnuSignRemove = new System.Windows.Forms.MenuItem();
			this.pnlSign = new System.Windows.Forms.Panel();
			this.txtCertificate = new System.Windows.Forms.TextBox();
			this.lblSigningMethod = new System.Windows.Forms.Label();
			this.lblSignCertificates = new System.Windows.Forms.Label();
			this.grpSign = new System.Windows.Forms.GroupBox();
			this.grpEncrypt = new System.Windows.Forms.GroupBox();
			this.pnlEncrypt = new System.Windows.Forms.Panel();
			this.lstEncryptCertificates = new System.Windows.Forms.ListBox();
			this.encryptMenu = new System.Windows.Forms.ContextMenu();
			this.mnuEncryptAdd = new System.Windows.Forms.MenuItem();
			this.mnuEncryptRemove = new System.Windows.Forms.MenuItem();
			this.mnuEncryptClear = new System.Windows.Forms.MenuItem();
			this.lblInstructions2 = new System.Windows.Forms.Label();
			this.lblEncryptCertificates = new System.Windows.Forms.Label();
			this.lblEncryptMethods = new System.Windows.Forms.Label();
			this.cboEncryptMethod = new System.Windows.Forms.ComboBox();
			this.chkEncrypt = new System.Windows.Forms.CheckBox();
			this.pnlSign.SuspendLayout();
			this.grpSign.SuspendLayout();
			this.grpEncrypt.SuspendLayout();
			this.pnlEncrypt.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmdCancel
			// 
			this.cmdCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(254, 264);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.TabIndex = 8;
			this.cmdCancel.Text = "Cancel";
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// cmdOK
			// 
			this.cmdOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.cmdOK.Location = new System.Drawing.Point(168, 264);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.TabIndex = 7;
			this.cmdOK.Text = "OK";
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// chkSign
			// 
			this.chkSign.Location = new System.Drawing.Point(8, 16);
			this.chkSign.Name = "chkSign";
			this.chkSign.Size = new System.Drawing.Size(96, 24);
			this.chkSign.TabIndex = 0;
			this.chkSign.Text = "Digitally Sign";
			this.chkSign.CheckedChanged += new System.EventHandler(this.chkSign_CheckedChanged);
			// 
			// cboSignMethod
			// 
			this.cboSignMethod.Location = new System.Drawing.Point(228, 4);
			this.cboSignMethod.Name = "cboSignMethod";
			this.cboSignMethod.Size = new System.Drawing.Size(76, 21);
			this.cboSignMethod.TabIndex = 2;
			this.cboSignMethod.SelectedIndexChanged += new System.EventHandler(this.cboSignMethod_SelectedIndexChanged);
			// 
			// chkSignDetached
			// 
			this.chkSignDetached.Location = new System.Drawing.Point(16, 7);
			this.chkSignDetached.Name = "chkSignDetached";
			this.chkSignDetached.Size = new System.Drawing.Size(128, 16);
			this.chkSignDetached.TabIndex = 1;
			this.chkSignDetached.Text = "Detached Signature";
			this.chkSignDetached.EnabledChanged += new System.EventHandler(this.chkSignDetached_EnabledChanged);
			this.chkSignDetached.CheckedChanged += new System.EventHandler(this.chkSignDetached_CheckedChanged);
			// 
			// signMenu
			// 
			this.signMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.mnuSignAdd, this.mnuSignRemove});
			this.signMenu.Popup += new System.EventHandler(this.signMenu_Popup);
			// 
			// mnuSignAdd
			// 
			this.mnuSignAdd.Index = 0;
			this.mnuSignAdd.Text = "Add Certificate";
			this.mnuSignAdd.Click += new System.EventHandler(this.mnuSignAdd_Click);
			// 
			// mnuSignRemove
			// 
			this.mnuSignRemove.Index = 1;
			this.mnuSignRemove.Text = "Remove Certificate";
			this.mnuSignRemove.Click += new System.EventHandler(this.mnuSignRemove_Click);
			// 
			// pnlSign
			// 
			this.pnlSign.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.txtCertificate,
																				  this.lblSigningMethod,
																				  this.chkSignDetached,
																				  this.lblSignCertificates,
																				  this.cboSignMethod});
			this.pnlSign.Location = new System.Drawing.Point(8, 36);
			this.pnlSign.Name = "pnlSign";
			this.pnlSign.Size = new System.Drawing.Size(308, 68);
			this.pnlSign.TabIndex = 7;
			// 
			// txtCertificate
			// 
			this.txtCertificate.ContextMenu = this.signMenu;
			this.txtCertificate.Location = new System.Drawing.Point(80, 40);
			this.txtCertificate.Name = "txtCertificate";
			this.txtCertificate.ReadOnly = true;
			this.txtCertificate.Size = new System.Drawing.Size(224, 20);
			this.txtCertificate.TabIndex = 9;
			this.txtCertificate.Text = "Right click to select a certificate.";
			// 
			// lblSigningMethod
			// 
			this.lblSigningMethod.AutoSize = true;
			this.lblSigningMethod.Location = new System.Drawing.Point(140, 8);
			this.lblSigningMethod.Name = "lblSigningMethod";
			this.lblSigningMethod.Size = new System.Drawing.Size(86, 13);
			this.lblSigningMethod.TabIndex = 7;
			this.lblSigningMethod.Text = "Signing Method:";
			// 
			// lblSignCertificates
			// 
			this.lblSignCertificates.AutoSize = true;
			this.lblSignCertificates.Location = new System.Drawing.Point(22, 44);
			this.lblSignCertificates.Name = "lblSignCertificates";
			this.lblSignCertificates.Size = new System.Drawing.Size(58, 13);
			this.lblSignCertificates.TabIndex = 8;
			this.lblSignCertificates.Text = "Certificate:";
			// 
			// grpSign
			// 
			this.grpSign.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.pnlSign,
																				  this.chkSign});
			this.grpSign.Location = new System.Drawing.Point(9, 8);
			this.grpSign.Name = "grpSign";
			this.grpSign.Size = new System.Drawing.Size(320, 112);
			this.grpSign.TabIndex = 8;
			this.grpSign.TabStop = false;
			// 
			// grpEncrypt
			// 
			this.grpEncrypt.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.pnlEncrypt,
																					 this.chkEncrypt});
			this.grpEncrypt.Location = new System.Drawing.Point(9, 128);
			this.grpEncrypt.Name = "grpEncrypt";
			this.grpEncrypt.Size = new System.Drawing.Size(320, 128);
			this.grpEncrypt.TabIndex = 9;
			this.grpEncrypt.TabStop = false;
			// 
			// pnlEncrypt
			// 
			this.pnlEncrypt.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.lstEncryptCertificates,
																					 this.lblInstructions2,
																					 this.lblEncryptCertificates,
																					 this.lblEncryptMethods,
																					 this.cboEncryptMethod});
			this.pnlEncrypt.Location = new System.Drawing.Point(8, 36);
			this.pnlEncrypt.Name = "pnlEncrypt";
			this.pnlEncrypt.Size = new System.Drawing.Size(308, 88);
			this.pnlEncrypt.TabIndex = 7;
			// 
			// lstEncryptCertificates
			// 
			this.lstEncryptCertificates.ContextMenu = this.encryptMenu;
			this.lstEncryptCertificates.Location = new System.Drawing.Point(80, 32);
			this.lstEncryptCertificates.Name = "lstEncryptCertificates";
			this.lstEncryptCertificates.Size = new System.Drawing.Size(224, 43);
			this.lstEncryptCertificates.TabIndex = 6;
			// 
			// encryptMenu
			// 
			this.encryptMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuEncryptAdd,
																						this.mnuEncryptRemove,
																						this.mnuEncryptClear});
			this.encryptMenu.Popup += new System.EventHandler(this.encryptMenu_Popup);
			// 
			// mnuEncryptAdd
			// 
			this.mnuEncryptAdd.Index = 0;
			this.mnuEncryptAdd.Text = "Add Certificate";
			this.mnuEncryptAdd.Click += new System.EventHandler(this.mnuEncryptAdd_Click);
			// 
			// mnuEncryptRemove
			// 
			this.mnuEncryptRemove.Index = 1;
			this.mnuEncryptRemove.Text = "Remove Certificate";
			this.mnuEncryptRemove.Click += new System.EventHandler(this.mnuEncryptRemove_Click);
			// 
			// mnuEncryptClear
			// 
			this.mnuEncryptClear.Index = 2;
			this.mnuEncryptClear.Text = "Clear Certificates";
			this.mnuEncryptClear.Click += new System.EventHandler(this.mnuEncryptClear_Click);
			// 
			// lblInstructions2
			// 
			this.lblInstructions2.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblInstructions2.Location = new System.Drawing.Point(4, 51);
			this.lblInstructions2.Name = "lblInstructions2";
			this.lblInstructions2.Size = new System.Drawing.Size(80, 24);
			this.lblInstructions2.TabIndex = 10;
			this.lblInstructions2.Text = "Right-click on list to add certificates";
			// 
			// lblEncryptCertificates
			// 
			this.lblEncryptCertificates.AutoSize = true;
			this.lblEncryptCertificates.Location = new System.Drawing.Point(16, 32);
			this.lblEncryptCertificates.Name = "lblEncryptCertificates";
			this.lblEncryptCertificates.Size = new System.Drawing.Size(64, 13);
			this.lblEncryptCertificates.TabIndex = 8;
			this.lblEncryptCertificates.Text = "Certificates:";
			// 
			// lblEncryptMethods
			// 
			this.lblEncryptMethods.AutoSize = true;
			this.lblEncryptMethods.Location = new System.Drawing.Point(124, 8);
			this.lblEncryptMethods.Name = "lblEncryptMethods";
			this.lblEncryptMethods.Size = new System.Drawing.Size(102, 13);
			this.lblEncryptMethods.TabIndex = 7;
			this.lblEncryptMethods.Text = "Encryption Method:";
			// 
			// cboEncryptMethod
			// 
			this.cboEncryptMethod.Location = new System.Drawing.Point(228, 4);
			this.cboEncryptMethod.Name = "cboEncryptMethod";
			this.cboEncryptMethod.Size = new System.Drawing.Size(76, 21);
			this.cboEncryptMethod.TabIndex = 5;
			this.cboEncryptMethod.SelectedIndexChanged += new System.EventHandler(this.cboEncryptMethod_SelectedIndexChanged);
			// 
			// chkEncrypt
			// 
			this.chkEncrypt.Location = new System.Drawing.Point(8, 16);
			this.chkEncrypt.Name = "chkEncrypt";
			this.chkEncrypt.Size = new System.Drawing.Size(64, 24);
			this.chkEncrypt.TabIndex = 4;
			this.chkEncrypt.Text = "Encrypt";
			this.chkEncrypt.CheckedChanged += new System.EventHandler(this.chkEncrypt_CheckedChanged);
			// 
			// SMimeForm
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(338, 296);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.grpEncrypt,
																		  this.grpSign,
																		  this.cmdOK,
																		  this.cmdCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SMimeForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "S/Mime Settings";
			this.pnlSign.ResumeLayout(false);
			this.grpSign.ResumeLayout(false);
			this.grpEncrypt.ResumeLayout(false);
			this.pnlEncrypt.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#region public properties
		public EncodingMethod EncodingMethod
		{
			get {return encodeMethod;}
		}
		
		public SigningMethod SignMethod
		{
			get {return signMethod;}
		}

		public EncryptingMethod EncryptMethod
		{
			get { return encryptMethod;}
		}
		
		public Certificate SignCert
		{
			get {return signCert;}
		}

		public ArrayList EncryptCerts
		{
			get {return encryptCerts;}
		}

		public bool UseSMime
		{
			// True when either box is checked; the detached flag on its own does not count.
			get {return chkEncrypt.Checked || chkSign.Checked;}
		}

		#endregion

		private void cmdOK_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}

		private void cmdCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}

		private void chkSign_CheckedChanged(object sender, System.EventArgs e)
		{
			pnlSign.Enabled = chkSign.Checked;
			encodeMethod  = getEncodingMethod();
		}

		private void chkEncrypt_CheckedChanged(object sender, System.EventArgs e)
		{
			pnlEncrypt.Enabled = chkEncrypt.Checked;
			encodeMethod  = getEncodingMethod();
		}

		private void chkSignDetached_CheckedChanged(object sender, System.EventArgs e)
		{
			// A detached signature rules out encryption, so the encrypt checkbox and panel are
			// locked while it is checked. Unchecking re-enables the panel only if Encrypt was
			// already checked.
			if (chkSignDetached.Checked)
			{
				chkEncrypt.Enabled = false;
				pnlEncrypt.Enabled = false;
			}
			else
			{
				chkEncrypt.Enabled = true;
				if (chkEncrypt.Checked)
					pnlEncrypt.Enabled = true;
			}
			encodeMethod  = getEncodingMethod();
		}

		private void chkSignDetached_EnabledChanged(object sender, System.EventArgs e)
		{
			// Same rule as the checked handler, except that a disabled detached box stops locking
			// encryption even while it stays checked. This happens when its container pnlSign is
			// disabled by unchecking Digitally Sign.
			if (chkSignDetached.Enabled && chkSignDetached.Checked)
			{
				chkEncrypt.Enabled = false;
				pnlEncrypt.Enabled = false;
			}
			else
			{
				chkEncrypt.Enabled = true;
				if (chkEncrypt.Checked)
					pnlEncrypt.Enabled = true;
			}
			encodeMethod  = getEncodingMethod();
		}

		private void cboSignMethod_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// SelectedItem holds the enum values added in populateDropDowns, so the cast is
			// direct.
			signMethod = (SigningMethod) cboSignMethod.SelectedItem;
		}

		private void cboEncryptMethod_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			encryptMethod = (EncryptingMethod) cboEncryptMethod.SelectedItem;
		}

		private void signMenu_Popup(object sender, System.EventArgs e)
		{
			// Remove is offered only while a signing certificate is held.
			mnuSignRemove.Enabled = (signCert == null) ? false : true;
		}

		private void encryptMenu_Popup(object sender, System.EventArgs e)
		{
			// Remove needs a selected row, because mnuEncryptRemove_Click removes by
			// SelectedIndex.
			mnuEncryptRemove.Enabled = (lstEncryptCertificates.SelectedIndex < 0) ? false : true;
		}

		private void mnuSignAdd_Click(object sender, System.EventArgs e)
		{
			CertificateListForm certificateListForm = new CertificateListForm();
			if (certificateListForm.ShowDialog() == DialogResult.OK)
			{
				// The display falls back to the certificate Name when the e-mail address is empty
				// or whitespace.
				string str = (certificateListForm.SelectedCertificate.EmailAddress.Trim().Length == 0) ?
					certificateListForm.SelectedCertificate.Name : certificateListForm.SelectedCertificate.EmailAddress;
				txtCertificate.Text = str;
				signCert = certificateListForm.SelectedCertificate;
			}
		}

		private void mnuEncryptAdd_Click(object sender, System.EventArgs e)
		{
			CertificateListForm certificateListForm = new CertificateListForm(true, true,
				CertificateStoreLocation.CurrentUser, CertificateStoreName.Mail );
			if (certificateListForm.ShowDialog() == DialogResult.OK)
			{
				string str = (certificateListForm.SelectedCertificate.EmailAddress.Trim().Length == 0) ? 
					certificateListForm.SelectedCertificate.Name : certificateListForm.SelectedCertificate.EmailAddress;
				lstEncryptCertificates.Items.Add(str);
				// Appended right after the list box item, so both collections keep the same index.
				EncryptCerts.Add(certificateListForm.SelectedCertificate);
			}
		}

		private void mnuSignRemove_Click(object sender, System.EventArgs e)
		{
			txtCertificate.Text = "Right click to select a certificate.";
			signCert = null;
		}

		private void mnuEncryptRemove_Click(object sender, System.EventArgs e)
		{
			int index = lstEncryptCertificates.SelectedIndex;
			// The same index is removed from both collections to keep them aligned.
			lstEncryptCertificates.Items.RemoveAt( index );
			EncryptCerts.RemoveAt( index );
		}

		private void mnuEncryptClear_Click(object sender, System.EventArgs e)
		{
			lstEncryptCertificates.Items.Clear();
			EncryptCerts.Clear();
		}

		private EncodingMethod getEncodingMethod()
		{

			// Detached takes priority over encryption. Sign+detached+encrypt gives SignDetached,
			// sign+encrypt gives SignEncrypted, sign alone gives BaseOnly, and encrypt alone gives
			// EncryptOnly.
			if (chkSign.Checked)
			{
				if ((chkSignDetached.Checked))
					return EncodingMethod.SignDetached;
				else if (chkEncrypt.Checked)
					return EncodingMethod.SignEncrypted;
				else
					return EncodingMethod.BaseOnly;
			}
			else
				if (chkEncrypt.Checked)
					return EncodingMethod.EncryptOnly;

			// With neither box checked, the property returns the current field, so the previous
			// encodeMethod is kept.
			return this.EncodingMethod;
		}

		private void populateDropDowns()
		{
			cboSignMethod.Items.Add(SigningMethod.RSA);
			cboSignMethod.Items.Add(SigningMethod.DSA);
			// Setting Text to the current value's enum name selects the matching entry, which also
			// raises SelectedIndexChanged and writes back the same value.
			cboSignMethod.Text = signMethod.ToString();

			cboEncryptMethod.Items.Add(EncryptingMethod.DES);
			cboEncryptMethod.Items.Add(EncryptingMethod.TripleDES);
			cboEncryptMethod.Items.Add(EncryptingMethod.MD2);
			cboEncryptMethod.Items.Add(EncryptingMethod.MD5);
			cboEncryptMethod.Items.Add(EncryptingMethod.RC2);
			cboEncryptMethod.Items.Add(EncryptingMethod.RC4);
			cboEncryptMethod.Text = encryptMethod.ToString();
		}
			

	}
}
