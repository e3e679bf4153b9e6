// Stand-in for Internet Explorer's program, iexplore.exe, which doesn't exist here. It loads each
// browser helper object registered for a type of Observer.dll into the browser stand-in, opens the
// address of its arguments and reads from standard input, a line at a time, while it handles the
// messages of the helper's window: an address navigates, `new ADDRESS` opens a link in a new
// window, `quit` quits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Observer;
using SHDocVw;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		WebBrowserClass browser = new WebBrowserClass();
		List<IObjectWithSite> helpers = new List<IObjectWithSite>();
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects"))
		{
			foreach (string clsid in key == null ? new string[0] : key.GetSubKeyNames())
			{
				Type type = Array.Find(typeof(BrowserMonitor).Assembly.GetTypes(), t => t.GUID == new Guid(clsid));
				if (type != null)
				{
					IObjectWithSite helper = (IObjectWithSite)Activator.CreateInstance(type);
					// There is no COM here: the helper's Release would throw in its finalizer.
					GC.SuppressFinalize(helper);
					helper.SetSite(browser);
					helpers.Add(helper);
				}
			}
		}

		// A quit, from the user or from the teacher, detaches the helpers and ends the program.
		browser.OnQuit += () =>
		{
			foreach (IObjectWithSite helper in helpers)
			{
				try
				{
					helper.SetSite(null);
				}
				catch (Exception exc)
				{
					Console.WriteLine("detaching the helper: " + exc.GetType().Name + ": " + exc.Message);
				}
			}
			Environment.Exit(0);
		};

		if (args.Length == 0)
		{
			browser.GoHome();
		}
		else
		{
			Navigate(browser, string.Join(" ", args));
		}

		// Standard input is read on its own thread, so that the window's messages are handled
		// while the user types.
		BlockingCollection<string> lines = new BlockingCollection<string>();
		new Thread(() =>
		{
			string typed;
			while ((typed = Console.ReadLine()) != null)
			{
				lines.Add(typed);
			}
			lines.CompleteAdding();
		}) { IsBackground = true }.Start();

		while (!lines.IsCompleted)
		{
			string line;
			if (!lines.TryTake(out line, 50))
			{
				line = "";
			}

			if (line == "quit")
			{
				browser.Quit();
			}
			else if (line.StartsWith("new "))
			{
				browser.NewWindow(Address(line.Substring(4)));
			}
			else if (line != "")
			{
				Navigate(browser, line);
			}
			Application.DoEvents();
		}
	}

	static void Navigate(WebBrowserClass browser, string typed)
	{
		object none = Missing.Value;
		browser.Navigate(Address(typed), ref none, ref none, ref none, ref none);
	}

	/// <summary>
	/// The address as Internet Explorer takes it: spaces escaped, and http:// where no scheme is given.
	/// </summary>
	static string Address(string typed)
	{
		string address = typed.Replace(" ", "%20");
		return address.Contains(":") ? address : "http://" + address;
	}
}
