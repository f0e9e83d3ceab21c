using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;


namespace Briderix.Sample.Banner.Wpf
{
	/// <summary>
	/// Interaction logic for PowerSNMPBanner.xaml
	/// </summary>
	public partial class PowerSNMPBanner : UserControl
	{
		string m_Text = "";
		/// <summary>
		/// Both fields start empty; the DefaultValue attributes only inform the designer, so no
		/// page opens on click until ProductLink is assigned.
		/// </summary>
		string m_ProductLink = "";

		public PowerSNMPBanner()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Gets and sets the Text displayed in the banner.
		/// </summary>
		[DefaultValue("PowerSNMP Banner"), 
		Browsable(true),
		Description("Text to display in the banner."), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Text
		{
			get
			{
				return m_Text;
			}
			set
			{
				// Keeps the field and the label in step; the label stays unset until Text is first
				// assigned.
				lblProductText.Content = m_Text = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the link where a user will go when clicking on image.
		/// </summary>
		[Browsable(true),
		DefaultValue("http://www.productsite.example/"),
		Description("Link to page to open when the banner is clicked.")]
		
		public string ProductLink
		{
			get { return m_ProductLink; }
			set { m_ProductLink = value; }
		}

		/// <summary>
		/// MouseUp is wired on the Grid, so a release of any mouse button over either image or the
		/// label opens the link.
		/// </summary>
		private void All_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (!string.IsNullOrEmpty(m_ProductLink))
				Process.Start(m_ProductLink);
		}

		private void Grid_MouseEnter(object sender, MouseEventArgs e)
		{
			this.Cursor = Cursors.Hand;
		}

		private void Grid_MouseLeave(object sender, MouseEventArgs e)
		{
			// This resets to Arrow rather than to whatever cursor was set before entry.
			this.Cursor = Cursors.Arrow;
		}
	}

}
