// Stand-in for Internet Explorer's browser object and its COM interfaces (SHDocVw, mshtml), which
// don't exist here. It is not a renderer and loads no pages: a navigation raises the browser's
// events, as Internet Explorer raises them into a browser helper object, and prints one line for
// each thing a user would see.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SHDocVw
{
	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags,
		ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object pDisp, ref object URL, ref object Frame,
		ref object StatusCode, ref bool Cancel);
	public delegate void DWebBrowserEvents2_NewWindow3EventHandler(ref object ppDisp, ref bool Cancel, uint dwFlags,
		string bstrUrlContext, string bstrUrl);
	public delegate void DWebBrowserEvents2_OnQuitEventHandler();

	/// <summary>
	/// The browser's event interface; a helper finds its connection point by this IID.
	/// </summary>
	[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
	public interface DWebBrowserEvents2
	{
	}

	public interface DWebBrowserEvents2_Event
	{
		event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;
		event DWebBrowserEvents2_NewWindow3EventHandler NewWindow3;
		event DWebBrowserEvents2_OnQuitEventHandler OnQuit;
	}

	public interface IWebBrowser2
	{
		void Stop();
		void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
	}

	public class WebBrowserClass : IWebBrowser2, DWebBrowserEvents2_Event, UCOMIConnectionPointContainer
	{
		// INET_E_RESOURCE_NOT_FOUND, the status of an address that can't be loaded.
		private const int INET_E_RESOURCE_NOT_FOUND = unchecked((int)0x800C0005);

		private readonly ConnectionPoint connectionPoint = new ConnectionPoint();

		// Counts navigations and stops, so that a navigation ends once a newer one or a stop comes.
		private int navigation = 0;

		private int toolBar = 1;

		// The thread that made the browser, and its message loop where it has one: a navigation
		// that another thread asks for runs there later, as Internet Explorer runs it on its own
		// thread.
		private readonly Thread thread = Thread.CurrentThread;
		private readonly SynchronizationContext context = SynchronizationContext.Current;

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;
		public event DWebBrowserEvents2_NewWindow3EventHandler NewWindow3;
		public event DWebBrowserEvents2_OnQuitEventHandler OnQuit;

		public string LocationURL { get; private set; } = "";

		public object Document { get; private set; } = new mshtml.HTMLDocumentClass();

		public bool RegisterAsBrowser { get; set; }

		public int ToolBar
		{
			get { return toolBar; }
			set
			{
				toolBar = value;
				Console.WriteLine("toolbar: " + value);
			}
		}

		public bool Visible
		{
			set { Console.WriteLine("visible: " + value); }
		}

		public string IWebBrowser_get_LocationURL()
		{
			return LocationURL;
		}

		/// <summary>
		/// Always false: a navigation runs to its end inside the call that starts it, or, asked for
		/// from another thread, later on the browser's own thread.
		/// </summary>
		public bool IWebBrowser_get_Busy()
		{
			return false;
		}

		public object IWebBrowser_get_Application()
		{
			return this;
		}

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			object url = URL;
			Navigate2(ref url, ref Flags, ref TargetFrameName, ref PostData, ref Headers);
		}

		public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			object url = URL, flags = Flags, frame = TargetFrameName, postData = PostData, headers = Headers;
			if (context != null && Thread.CurrentThread != thread)
			{
				context.Post(state => Navigate2(ref url, ref flags, ref frame, ref postData, ref headers), null);
				return;
			}

			int current = ++navigation;
			frame = frame as string ?? "";
			bool cancel = false;
			Raise(() => BeforeNavigate2?.Invoke(this, ref url, ref flags, ref frame, ref postData, ref headers, ref cancel));
			if (cancel || current != navigation)
			{
				return;
			}

			if (!Uri.IsWellFormedUriString(url.ToString(), UriKind.Absolute))
			{
				object status = INET_E_RESOURCE_NOT_FOUND;
				Raise(() => NavigateError?.Invoke(this, ref url, ref frame, ref status, ref cancel));
				return;
			}

			if ((string)frame == "")
			{
				LocationURL = url.ToString();
				Console.WriteLine("address: " + url);
			}
			else
			{
				Console.WriteLine("frame " + frame + ": " + url);
			}
			Document = new mshtml.HTMLDocumentClass();
			Raise(() => NavigateComplete2?.Invoke(this, ref url));
			if (current == navigation)
			{
				Raise(() => DocumentComplete?.Invoke(this, ref url));
			}
		}

		/// <summary>
		/// Ends the navigation in progress.
		/// </summary>
		public void Stop()
		{
			navigation++;
			Console.WriteLine("stop");
		}

		/// <summary>
		/// Navigates to the stand-in's home page.
		/// </summary>
		public void GoHome()
		{
			object url = "about:home", none = Missing.Value;
			Navigate2(ref url, ref none, ref none, ref none, ref none);
		}

		public void Quit()
		{
			Console.WriteLine("quit");
			Raise(() => OnQuit?.Invoke());
		}

		/// <summary>
		/// Raises NewWindow3 as a link opened in a new window does. Returns whether the window opens.
		/// </summary>
		public bool NewWindow(string url)
		{
			object disp = null;
			bool cancel = false;
			Raise(() => NewWindow3?.Invoke(ref disp, ref cancel, 0, LocationURL, url));
			Console.WriteLine((cancel ? "new window cancelled: " : "new window: ") + url);
			return !cancel;
		}

		public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
		{
			ppCP = connectionPoint;
		}

		public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Internet Explorer ignores a helper that fails, so the exception is printed and the
		/// navigation goes on.
		/// </summary>
		private static void Raise(Action raise)
		{
			try
			{
				raise();
			}
			catch (Exception exc)
			{
				Console.WriteLine("helper failed: " + exc.GetType().Name + ": " + exc.Message);
			}
		}
	}

	/// <summary>
	/// Keeps each sink that Advise gives it until Unadvise with its cookie.
	/// </summary>
	internal class ConnectionPoint : UCOMIConnectionPoint
	{
		private readonly Dictionary<int, object> sinks = new Dictionary<int, object>();
		private int lastCookie = 0;

		public void Advise(object pUnkSink, out int pdwCookie)
		{
			pdwCookie = ++lastCookie;
			sinks[pdwCookie] = pUnkSink;
		}

		public void Unadvise(int dwCookie)
		{
			sinks.Remove(dwCookie);
		}

		public void GetConnectionInterface(out Guid pIID)
		{
			pIID = typeof(DWebBrowserEvents2).GUID;
		}

		public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC)
		{
			throw new NotImplementedException();
		}

		public void EnumConnections(out UCOMIEnumConnections ppEnum)
		{
			throw new NotImplementedException();
		}
	}
}

namespace mshtml
{
	public interface IHTMLDocument2
	{
		void clear();
		void writeln(string text);
		void close();
	}

	/// <summary>
	/// A document that keeps the text written into it.
	/// </summary>
	public class HTMLDocumentClass : IHTMLDocument2
	{
		private readonly StringBuilder text = new StringBuilder();

		public void clear()
		{
			text.Clear();
		}

		public void writeln(string line)
		{
			text.AppendLine(line);
		}

		public void close()
		{
			Console.WriteLine("document: " + text.ToString().Replace(Environment.NewLine, ""));
		}

		public override string ToString()
		{
			return text.ToString();
		}
	}
}
