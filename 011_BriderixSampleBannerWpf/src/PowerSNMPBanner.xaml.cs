/*
 * WPF banner control whose Text setter shows its string in lblProductText, whose ProductLink is
 * handed to the shell on mouse-up, and whose cursor turns to a hand while the pointer is over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace Briderix.Sample.Banner.Wpf
{
	public partial class PowerSNMPBanner : System.Windows.Controls.UserControl
	{
		private string m_Text =	"";
		private string m_ProductLink =	"";

		[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("Text to display in the banner."),
		DefaultValue("PowerTCP Banner")]
		public string Text 
		{
			get {return m_Text;}
			set
			{
				// The chained assignment keeps the field and the label in step, so the getter
				// returns what is shown.
				lblProductText.Content = m_Text = value;
			}
		}

		[Browsable(true), 
		Description("Link to page to open when the banner is clicked."),
		DefaultValue("http://www.products.example/")]		
		public string ProductLink 
		{
			get {return m_ProductLink;}
			set
			{
				m_ProductLink = value;
			}
		}
    
		public PowerSNMPBanner()
		{
			InitializeComponent();		
		}

		private void All_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// A null or empty link makes a click do nothing.
			if (string.IsNullOrEmpty(this.m_ProductLink))
				return;
			// UseShellExecute lets the operating system open the link with its default handler.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this.m_ProductLink) { UseShellExecute = true });		
		}

		private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			this.Cursor = System.Windows.Input.Cursors.Hand;
		}

		private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			this.Cursor = System.Windows.Input.Cursors.Arrow;
		}
    }
}
