/*
 * Clickable WPF banner: Text is stored and shown in lblProductText, ProductLink is only stored
 * until a mouse-up passes it to the shell, and the pointer entering or leaving swaps the cursor
 * between hand and arrow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace Briderix.Sample.Banner.Wpf
{
	public partial class PowerTCPBanner : System.Windows.Controls.UserControl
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
				// The field and the label content are set together, so reading Text returns the
				// displayed string.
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
    
		public PowerTCPBanner()
		{
			InitializeComponent();
		}

		private void All_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Skips the launch when no link is set, null included.
			if (string.IsNullOrEmpty(this.m_ProductLink))
				return;
			// With UseShellExecute, the link opens in whatever handler the system registers for
			// it.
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
