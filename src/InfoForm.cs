using System;
using System.Windows.Forms;

namespace Observer
{
	/// <summary>
	/// Shown in place of the browser while a page that isn't on the allowed list is checked.
	/// </summary>
	public class InfoForm : Form
	{
		public InfoForm()
		{
			Text = "Checking the page";
			StartPosition = FormStartPosition.CenterScreen;
			Controls.Add(new Label { Text = "Please wait while the page is checked.", Dock = DockStyle.Fill });
			// The window belongs to the thread that creates the helper. The timeout and the
			// receiver show and hide it from their own threads, so that is handed to its thread.
			CreateHandle();
		}

		protected override void SetVisibleCore(bool value)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => SetVisibleCore(value)));
			}
			else
			{
				base.SetVisibleCore(value);
			}
		}
	}
}
