/*
 * Collects MIB file paths, an output file and a target language, then parses every listed file
 * into one MibNodes and has it generate a single source file. Browse sets the output path and
 * TargetLanguage together, and Generate replaces the output extension to match TargetLanguage. A
 * file that fails to parse is logged and skipped. InitialOutputDirectory reaches the textbox on
 * Load, so set it before showing the form.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using QuateTec;

internal class MibImportDialog : System.Windows.Forms.Form
{
	private System.Windows.Forms.Button btnSelect;
	private System.Windows.Forms.ListBox listMibs;
	private System.Windows.Forms.Button btnCompile;
	private System.Windows.Forms.Button btnRemove;
	private System.Windows.Forms.TextBox textOutputDir;
	private System.Windows.Forms.Button btnBrowse;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.Label label3;
	private System.Windows.Forms.ListBox listStatus;
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components = null;
	private System.Windows.Forms.Button button1;

	/// <summary>
	/// Cleared at each Generate run and given one path only on success, so it holds zero or one
	/// path.
	/// </summary>
	internal readonly ArrayList generatedFiles = new ArrayList();

	public MibImportDialog() {
		InitializeComponent();

	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing ) {
		if( disposing )
		{
			if( components != null )
				components.Dispose();
		}
		base.Dispose( disposing );
	}

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MibImportDialog));
		this.btnSelect = new System.Windows.Forms.Button();
		this.listMibs = new System.Windows.Forms.ListBox();
		this.btnCompile = new System.Windows.Forms.Button();
		this.btnRemove = new System.Windows.Forms.Button();
		this.textOutputDir = new System.Windows.Forms.TextBox();
		this.btnBrowse = new System.Windows.Forms.Button();
		this.label1 = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.label3 = new System.Windows.Forms.Label();
		this.listStatus = new System.Windows.Forms.ListBox();
		this.button1 = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// btnSelect
		// 
		this.btnSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnSelect.Location = new System.Drawing.Point(480, 32);
		this.btnSelect.Name = "btnSelect";
		this.btnSelect.Size = new System.Drawing.Size(75, 23);
		this.btnSelect.TabIndex = 0;
		this.btnSelect.Text = "Select";
		this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
		// 
		// listMibs
		// 
		this.listMibs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right)));
		this.listMibs.HorizontalScrollbar = true;
		this.listMibs.Location = new System.Drawing.Point(16, 32);
		this.listMibs.Name = "listMibs";
		this.listMibs.Size = new System.Drawing.Size(456, 108);
		this.listMibs.TabIndex = 1;
		this.listMibs.SelectedIndexChanged += new System.EventHandler(this.listMibs_SelectedIndexChanged);
		// 
		// btnCompile
		// 
		this.btnCompile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnCompile.Location = new System.Drawing.Point(480, 216);
		this.btnCompile.Name = "btnCompile";
		this.btnCompile.Size = new System.Drawing.Size(75, 52);
		this.btnCompile.TabIndex = 12;
		this.btnCompile.Text = "Generate Source Code File";
		this.btnCompile.Click += new System.EventHandler(this.btnCompile_Click);
		// 
		// btnRemove
		// 
		this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnRemove.Enabled = false;
		this.btnRemove.Location = new System.Drawing.Point(480, 64);
		this.btnRemove.Name = "btnRemove";
		this.btnRemove.Size = new System.Drawing.Size(75, 23);
		this.btnRemove.TabIndex = 4;
		this.btnRemove.Text = "Remove";
		this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
		// 
		// textOutputDir
		// 
		this.textOutputDir.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right)));
		this.textOutputDir.Location = new System.Drawing.Point(16, 168);
		this.textOutputDir.Name = "textOutputDir";
		this.textOutputDir.Size = new System.Drawing.Size(456, 20);
		this.textOutputDir.TabIndex = 6;
		// 
		// btnBrowse
		// 
		this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnBrowse.Location = new System.Drawing.Point(480, 168);
		this.btnBrowse.Name = "btnBrowse";
		this.btnBrowse.Size = new System.Drawing.Size(75, 23);
		this.btnBrowse.TabIndex = 7;
		this.btnBrowse.Text = "Browse";
		this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
		// 
		// label1
		// 
		this.label1.Location = new System.Drawing.Point(16, 16);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(232, 16);
		this.label1.TabIndex = 8;
		this.label1.Text = "Import MIB Files";
		// 
		// label2
		// 
		this.label2.Location = new System.Drawing.Point(16, 152);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(216, 16);
		this.label2.TabIndex = 9;
		this.label2.Text = "Output Source Code File";
		// 
		// label3
		// 
		this.label3.Location = new System.Drawing.Point(16, 200);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(224, 16);
		this.label3.TabIndex = 10;
		this.label3.Text = "Status";
		// 
		// listStatus
		// 
		this.listStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
					| System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right)));
		this.listStatus.HorizontalScrollbar = true;
		this.listStatus.Location = new System.Drawing.Point(16, 216);
		this.listStatus.Name = "listStatus";
		this.listStatus.Size = new System.Drawing.Size(456, 160);
		this.listStatus.TabIndex = 11;
		// 
		// button1
		// 
		this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.button1.Location = new System.Drawing.Point(480, 96);
		this.button1.Name = "button1";
		this.button1.Size = new System.Drawing.Size(75, 23);
		this.button1.TabIndex = 5;
		this.button1.Text = "Clear";
		this.button1.Click += new System.EventHandler(this.button1_Click);
		// 
		// CompileMib
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		this.ClientSize = new System.Drawing.Size(568, 398);
		this.Controls.Add(this.button1);
		this.Controls.Add(this.listStatus);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.btnBrowse);
		this.Controls.Add(this.textOutputDir);
		this.Controls.Add(this.btnRemove);
		this.Controls.Add(this.btnCompile);
		this.Controls.Add(this.listMibs);
		this.Controls.Add(this.btnSelect);
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "CompileMib";
		this.ShowInTaskbar = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "Import MIB Files";
		this.Load += new System.EventHandler(this.CompileMib_Load);
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion

	private void btnSelect_Click(object sender, System.EventArgs e) {
		// Displays an OpenFileDialog so the user can select a MIB file.
		OpenFileDialog openFileDialog1 = new OpenFileDialog();
		// FilterIndex is 1-based, so index 1 preselects the *.mib filter.
		openFileDialog1.Filter = "MIB files (*.mib)|*.mib|All files (*.*)|*.*";
		openFileDialog1.FilterIndex = 1;
		openFileDialog1.Title = "Select MIB files";
		openFileDialog1.RestoreDirectory = true;
		openFileDialog1.Multiselect = true;

		if(openFileDialog1.ShowDialog(this) == DialogResult.OK) {
			int cnt = openFileDialog1.FileNames.Length;
			// Add File Name to listbox
			for (int i = 0; i < cnt; ++i)
				listMibs.Items.Add(openFileDialog1.FileNames[i]);
		}
	}

	private void listMibs_SelectedIndexChanged(object sender, System.EventArgs e) {
		// Remove is usable only while a MIB entry is selected.
		if (listMibs.SelectedIndex >= 0)
			btnRemove.Enabled = true;
		else
			btnRemove.Enabled = false;
	}

	private void btnRemove_Click(object sender, System.EventArgs e) {
		int ndx = listMibs.SelectedIndex;
		// Guards against a click with no selection, since Remove is re-enabled after every
		// Generate run.
		if (ndx < 0)
			return;

		listMibs.Items.RemoveAt(ndx);
	}

	private void btnBrowse_Click(object sender, System.EventArgs e) {
		// Displays a SaveFileDialog so the user can select the output source file.
		SaveFileDialog saveFileDialog1 = new SaveFileDialog();
		// The filter order must match the FilterIndex cases in the switch below.
		saveFileDialog1.Filter = "C Sharp Code Files (*.cs)|*.cs|Visual Basic Code File (*.vb)|*.vb|C++ Code Files (*.cpp)|*.cpp";
		saveFileDialog1.FilterIndex = 1;
		saveFileDialog1.Title = "Select File to Save Generated Code";
		saveFileDialog1.RestoreDirectory = true;

		if (saveFileDialog1.ShowDialog(this) == DialogResult.OK) {
			// Display output file in textbox
			textOutputDir.Text = saveFileDialog1.FileNames[0];

			// Pick the language matching the chosen file type
			switch (saveFileDialog1.FilterIndex) {
				case 1:
					TargetLanguage = Language.CSharp;
					break;
				case 2:
					TargetLanguage = Language.VisualBasic;
					break;
				case 3:
					TargetLanguage = Language.Cpp;
					break;
			}
		}
	}

	/// <summary>
	/// Holds the enum's default until Browse picks a file type; Generate uses it for both the
	/// extension and the code generator.
	/// </summary>
	internal QuateTec.Language TargetLanguage;

	private void btnCompile_Click(object sender, System.EventArgs e) {
		System.Windows.Forms.ListBox.ObjectCollection l = listStatus.Items;
		l.Clear();

		generatedFiles.Clear();

		if (textOutputDir.Text.Length == 0) {
			System.Windows.Forms.MessageBox.Show("Please select an output directory.", "Error");
			textOutputDir.Focus();
			return;
		}

		if (listMibs.Items.Count == 0) {
			System.Windows.Forms.MessageBox.Show("Please Select at least one MIB file to compile.", "Error");
			return;
		}

		// The run blocks the UI thread, so the Update() calls are what repaint progress between
		// steps.
		btnSelect.Enabled = false;
		btnRemove.Enabled = false;
		btnCompile.Enabled = false;

		// Every listed file parses into this one MibNodes, so the generated file covers all MIBs
		// that parsed.
		MibNodes ds = new MibNodes();

		// Load requested MIBs
		foreach (String mib in listMibs.Items) {
			listStatus.Items.Add("Parsing file: " + mib);
			listStatus.Update();
			// A failure is logged with its message and the loop moves on to the next file.
			try {
				FileStream str = new FileStream(mib, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				ds.Parse(str);
				str.Close();
			} catch (Exception ex) {
				listStatus.Items.Add("ERROR Compiling MIB: " + mib);
				listStatus.Items.Add("    " + ex.Message);
				listStatus.Update();
			}
		}

		String fileName = textOutputDir.Text;
		FileStream fs = null;
		try {
			// Strips an extension only when the last dot follows the last path separator:
			// C:\out\gen.txt with C# becomes C:\out\gen.cs, while C:\my.dir\gen becomes
			// C:\my.dir\gen.cs.
			int ndx = fileName.LastIndexOf(".");
			if (ndx > 0 && ndx > fileName.LastIndexOfAny(new char[] { '\\', '/' }))
				fileName = fileName.Substring(0, ndx);
			// If TargetLanguage matches none of the three, the name gets no extension.
			if (TargetLanguage == Language.CSharp)
				fileName += ".cs";
			else if (TargetLanguage == Language.VisualBasic)
				fileName += ".vb";
			else if (TargetLanguage == Language.Cpp)
				fileName += ".cpp";

			listStatus.Items.Add("Generating Code File: " + fileName);
			listStatus.Update();

			fs = new FileStream(fileName, System.IO.FileMode.Create);

			// Re-Generate source
			ds.GenerateCode(fs, TargetLanguage);

			listStatus.Items.Add("Code Generation Complete");
			listStatus.Update();

			generatedFiles.Add(fileName);
		} catch (Exception ex) {
			listStatus.Items.Add("ERROR Generating Code File: " + fileName);
			listStatus.Items.Add("    " + ex.Message);
			listStatus.Update();
		}

		// Buttons are re-enabled whether or not generation succeeded.
		btnSelect.Enabled = true;
		btnRemove.Enabled = true;

		btnCompile.Enabled = true;

		// The stream is closed after the catch, so it is also closed when GenerateCode throws.
		if (fs != null)
			fs.Close();
	}

	private void CompileMib_Load(object sender, EventArgs e) {
		textOutputDir.Text = initialOutputDirectory;
	}

	private void button1_Click(object sender, EventArgs e) {
		listMibs.Items.Clear();
	}

	string initialOutputDirectory = "";

	public string InitialOutputDirectory {
		get { return initialOutputDirectory; }
		set {
			initialOutputDirectory = value;
			// Removes one trailing backslash, so C:\out\ becomes C:\out; the value must not be
			// null because EndsWith is called on it.
			if (initialOutputDirectory.EndsWith(@"\"))
				initialOutputDirectory = initialOutputDirectory.Substring(0, initialOutputDirectory.Length - 1);
		}
	}
}
