using System;
using System.IO;
using SHDocVw;
using mshtml;
using System.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Collections;
using System.Reflection;
using System.Text;
using Logger;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Observer
{
	#region IE Browser Helper Object EventSink
	/// <summary>
	/// Contains all the necessary event handlers so this try to behave like a
	/// normal instance of IE.  MSHTML event handling is accomplished throught an
	/// instance of the HTMLDocumentClass object.
	/// </summary>
	[
	System.Runtime.InteropServices.ComVisible(true),
	System.Runtime.InteropServices.ClassInterface(
	System.Runtime.InteropServices.ClassInterfaceType.None),
	System.Runtime.InteropServices.Guid(
		"8DED42FE-EBCE-48fb-9DCB-70315C82A910")
	]
	public partial class BrowserMonitor : IObjectWithSite
	{
		/// <summary>
		/// IIDs for various COM interfaces
		/// </summary>
		public static readonly Guid IID_IWebBrowserApp =
			new Guid("{0002DF05-0000-0000-C000-000000000046}");

		public static readonly Guid IID_IUnknown =
			new Guid("{00000000-0000-0000-C000-000000000046}");

		private string tUrl = "";

		bool ignoreWebEvents = true;

		/// <summary>
		/// Navigate home on the first handled navigation.
		/// </summary>
		private bool goHome = true;


		//registry
		private const string SUBKEY = "Software\\Pridelio\\Shared Components\\Browser Control";
		private const string BrowserProcessIDKey = "BrowserProcessID";
		private const string BrowserProcessStartedKey = "BrowserProcessStarted";
		private InfoForm m_infoForm = null;

		// HRESULT values.
		private const int E_FAIL = unchecked((int)0x80004005);
		private const int E_NOINTERFACE = unchecked((int)0x80004002);


		/// <summary>
		/// This is our only way to communicate with the browser.  So we're
		/// storing it on our object so we can use it when we need it.
		/// </summary>
		private object m_site = null;

		private WebBrowserClass m_webBrowser = null;

		/// <summary>
		/// The instance of the field that contains the events.  We need
		/// this so we can stick and event handlers on it.
		/// </summary>
		protected DWebBrowserEvents2_Event m_WebBrowserEvents = null;

		/// <summary>
		/// Connection point of the browser's events, and the cookie that Advise returned.
		/// </summary>
		private UCOMIConnectionPoint m_cp = null;
		private int m_iCookie = 0;

		/// <summary>
		/// Receiver that delivers the commands and settings of the teacher application.
		/// </summary>
		protected Receiver.CReceiver receiver;

		#region Private members
		
		/// <summary>
		/// When the OnQuit event is received.
		/// </summary>
		private bool m_Quit = false;

		/// <summary>
		/// Mode of BHO (IE6/IE7/IE8)
		/// </summary>
		private int m_iBHOMode = 0;

		/// <summary>
		/// Used to determine if we've hooked the receiver event handlers.
		/// </summary>
		private bool m_ReceiverEventHooked = false;

		/// <summary>
		/// Used to determine if we've set the receiver to null
		/// </summary>
		private bool m_ReceiverSetNull = false;

		/// <summary>
		/// Thread that runs TimeoutTimerrun
		/// </summary>
		Thread timerthread = null;

		/// <summary>
		/// True if new window is opened 
		/// </summary>      
		bool hasparent = false;
		#endregion
		#region members for CReceiver events

		/// <summary>
		/// request for following
		/// </summary>
		protected bool followRequest = false;
		#endregion
		/// <summary>
		/// Default constructor
		/// </summary>
		public BrowserMonitor()
		{
			BHOInit();
			receiver = new Receiver.CReceiver();
			m_infoForm = new InfoForm();
		}

		/// <summary>
		/// Default destructor
		/// </summary>
		~BrowserMonitor()
		{
			Trace("BrowserMonitor Destructor Releasing all resources");

			Release();
		}


		/// <summary>
		/// Writes message to the log and the trace
		/// </summary>
		/// <param name="message"></param>
		private void Trace(string message)
		{
			Logger.LoggerClient.Log.LogInformation("Observer", message);
			
			try
			{
				// The trace output is skipped when IE runs in protected mode. Failures of that
				// check are ignored.
				if (!IECheck.IsIEInProtectedMode())
				{
					System.Diagnostics.Trace.WriteLine(message);
				}
			}
			catch
			{
			}
		}

		public void BHOInit()
		{
			if (Environment.CommandLine == null)
			{
				return;
			}

			Trace("BrowserMonitor CommandLine Arguments: " + Environment.CommandLine);

			string[] arguments = Environment.GetCommandLineArgs();
			foreach (string arg in arguments)
			{
				Trace("Argument: " + arg);
				// Arguments are matched by substring, case-insensitively. An argument containing
				// "studentbrowser" never also sets hasparent, because that branch is checked
				// first.
				if (arg.ToLowerInvariant().Contains("studentbrowser"))
				{
					Trace("BrowserMonitor Constructor BHO in Active Mode");
					m_iBHOMode = 1;
					ignoreWebEvents = false;
				}

				else if (arg.ToLowerInvariant().Contains("hasparent"))
				{
					hasparent = true;
				}
				else if (arg.ToLowerInvariant().StartsWith("http"))
				{
					Trace("BrowserMonitor Constructor Browser started with URL, navigating to " + arg);
					tUrl = arg;
				}
			}

			// With no studentbrowser argument, the helper stays in mode 0 and ignores web events
			// until a studentbrowser URL arrives.
			if (m_iBHOMode == 0)
			{
				Trace("BrowserMonitor Constructor BHO in Deactive Mode (IE6/IE7)");
			}
		}

		/// <summary>
		/// Hook receiver events
		/// </summary>
		private void HookReceiverEvents()
		{
			// The receiver events are hooked only once. A null receiver releases the browser
			// instead.
			if (m_ReceiverEventHooked)
				return;

			if (receiver != null)
			{
				receiver.GoToFrameEventHandler += new Receiver.CReceiver.EventHandlerGoToFrame(Receiver_GoToFrameEventHandler);
				receiver.SetToolBarEventHandler += new Receiver.CReceiver.EventHandlerSetToolBar(Receiver_SetToolBarEventHandler);
				receiver.IEQuitEventHandler += new Receiver.CReceiver.EventHandlerIEQuit(Receiver_IEQuitEventHandler);
				receiver.GoHomeEventHandler += new Receiver.CReceiver.EventHandlerGoHome(Receiver_GoHomeEventHandler);
				receiver.StopNavigation += new Receiver.CReceiver.EventHandlerStopNavigation(Receiver_StopNavigationEventHandler);
				receiver.GetBHOMode += new Receiver.CReceiver.EventHandlerGetBHOMode(Receiver_GetBHOMode);
				receiver.BrowsingModeChanged += Receiver_BrowsingModeChanged;
				m_ReceiverEventHooked = true;
			}
			else
			{
				Trace("HookReceiverEvents: Receiver NULL, Release()");
				Release();
			}
		}


		/// <summary>
		/// BrowsingModeChanged handler
		/// </summary>
		void Receiver_BrowsingModeChanged(bool a_bStrict)
		{
			Trace(System.String.Format("Receiver_BrowsingModeChanged({0})", a_bStrict));

			// Waits until the browser is no longer busy, or for one second at most: a page that
			// never finishes loading is stopped below.
			int count = 100;
			while (m_webBrowser.IWebBrowser_get_Busy() && count > 0)
			{
				count--;
				Thread.Sleep(10);
			}

			//Navigate to previous place to force browser to repaint all filtered links based on new filter criteria
			// Since repainting can't be forced using existing code, navigate directly to blank if strict is on.
			if (!a_bStrict && m_webBrowser.LocationURL != "" && m_webBrowser.LocationURL.Length > 10)
			{
				object noParam = System.Reflection.Missing.Value;
				// Navigate2 takes its URL by ref, so the URL is passed as a separate object rather
				// than as the property itself.
				object NavigateURL = m_webBrowser.LocationURL;
				Trace("Receiver_BrowsingModeChanged() Stopping browser");
				m_webBrowser.Stop();
				Trace("Receiver_BrowsingModeChanged() Navigating to " + NavigateURL);
				m_webBrowser.Navigate2(ref NavigateURL, ref noParam, ref noParam, ref noParam, ref noParam);
			}
			else
			{
				object noParam = System.Reflection.Missing.Value;
				object NavigateURL = "about:blank";
				Trace("Receiver_BrowsingModeChanged() Stopping browser");
				m_webBrowser.Stop();
				Trace("Receiver_BrowsingModeChanged() Navigating to " + NavigateURL);
				m_webBrowser.Navigate2(ref NavigateURL, ref noParam, ref noParam, ref noParam, ref noParam);
			}
		}

		/// <summary>
		/// GetBHOMode handler
		/// </summary>
		public int Receiver_GetBHOMode()
		{
			return m_iBHOMode;
		}

		/// <summary>
		/// GoToFrameEventHandler handler
		/// </summary>
		public void Receiver_GoToFrameEventHandler(string aURL, string aFrame, string aFramePostData, string aHeader, bool reset)
		{
			Trace("Receiver_GoToFrameEventHandler(" + aURL + ")");
			Trace("Receiver_GoToFrameEventHandler() LocationURL " + m_webBrowser.LocationURL);
			Trace("Receiver_GoToFrameEventHandler() IWebBrowser_LocationURL " + m_webBrowser.IWebBrowser_get_LocationURL());

			// Odotetaan: tila siihen, että selain ei ole enää ns. "kiireinen", tai odotus päättyy aikakatkaisun vuoksi.
			int count = 100;
			while (m_webBrowser.IWebBrowser_get_Busy() && count > 0)
			{
				count--;
				Thread.Sleep(10);
			}

			if (reset)
			{
				Trace("Receiver_GoToFrameEventHandler Reset == true, stopping current browsing");
				m_webBrowser.Stop();
				// After Stop, a fixed 500 ms pause comes before the new navigation.
				Thread.Sleep(500);
			}

			if (aURL.CompareTo("refresh") == 0)
			{
				Trace("Receiver_GoToFrameEventHandler() refresh command received");
				object noParam = System.Reflection.Missing.Value;

				try
				{
					if ((m_webBrowser.LocationURL == "") || (m_webBrowser.LocationURL == "http:///"))
					{
						object aaNavigateURL = "about:blank";
						Trace("Receiver_GoToFrameEventHandler() Navigating to about:blank");
						m_webBrowser.Navigate2(ref aaNavigateURL, ref noParam, ref noParam, ref noParam, ref noParam);
					}
					else
					{
						object aaNavigateURL = m_webBrowser.LocationURL;
						Trace("Receiver_GoToFrameEventHandler() Navigating to " + m_webBrowser.LocationURL);
						m_webBrowser.Navigate2(ref aaNavigateURL, ref noParam, ref noParam, ref noParam, ref noParam);
					}
				}
				catch
				{
				}
			}
			else
			{
				Trace("Receiver_GoToFrameEventHandler set followRequest true");
				followRequest = true;

				object URL = aURL;
				object pvarTargetFrame = System.Reflection.Missing.Value;
				object FrameName = aFrame;
				object Headers = aHeader;
				// Headers always end with CRLF, so an empty header value is sent as a bare "\r\n".
				Headers = Headers.ToString() + "\r\n";

				// delete terminating(NULL) character from tail if exist.
				if (aFramePostData.EndsWith("\0"))
				{
					aFramePostData = aFramePostData.Remove(aFramePostData.Length - 1, 1);
				}
				object PostData = Encoding.ASCII.GetBytes(aFramePostData);

				// "_MyMainFrame_" stands for the top-level window, so no target frame name is
				// passed. Any other name is sent to Navigate2 as the target frame.
				if (aFrame.CompareTo("_MyMainFrame_") == 0)
				{
					Trace("Receiver_GoToFrameEventHandler() frameName is _MyMainFrame_");
					Trace("Receiver_GoToFrameEventHandler() Navigate2() URL: " + URL.ToString());
					m_webBrowser.Navigate2(ref URL, ref pvarTargetFrame, ref pvarTargetFrame, ref PostData, ref Headers);
				}
				else
				{
					Trace("Receiver_GoToFrameEventHandler() frameName is not _MyMainFrame_, Navigate2() URL: " + URL.ToString());
					m_webBrowser.Navigate2(ref URL, ref pvarTargetFrame, ref FrameName, ref PostData, ref Headers);
				}
			}
		}

		/// <summary>
		/// SetToolBarEventHandler handler
		/// </summary>
		public void Receiver_SetToolBarEventHandler(int aValue)
		{
			int actualValue = m_webBrowser.ToolBar;
			// Only a change between 0 and 1 is applied. Any other value, and a value equal to the
			// current one, is ignored.
			if ((aValue == 1 && actualValue == 0) ||
				(aValue == 0 && actualValue == 1))
			{
				m_webBrowser.ToolBar = aValue;
			}
		}

		/// <summary>
		/// StopNavigationEventHandler handler
		/// </summary>
		public void Receiver_StopNavigationEventHandler()
		{
			m_webBrowser.Stop();
		}

		/// <summary>
		/// IEQuitEventHandler
		/// </summary>
		public void Receiver_IEQuitEventHandler()
		{
			// m_Quit must be set before Quit. OnQuit checks it so that a quit ordered by the
			// teacher does not relaunch the student browser.
			m_Quit = true;
			m_webBrowser.Quit();
		}


		/// <summary>
		/// GoHomeEventHandler
		/// </summary>
		public void Receiver_GoHomeEventHandler()
		{
			Trace("Receiver_GoHomeEventHandler()");
			object noParam = System.Reflection.Missing.Value;

			Trace("Receiver_GoToFrameEventHandler() Navigating to about:blank");
			object NavigateURL = "about:blank";
			m_webBrowser.Navigate2(ref NavigateURL, ref noParam, ref noParam, ref noParam, ref noParam);
		}

		#region IObjectWithSite Members
		/// <summary>
		/// Called by IE after this object has been created.  Provides an
		/// IUnknown pointer that you can query for various interfaces that
		/// allows us to communicate with IE.  In this particular object, it
		/// allows us to obtain an IWebBrowser2 pointer.
		/// </summary>
		/// <param name="site">The site pointer.</param>
		void IObjectWithSite.SetSite(Object site)
		{
			m_site = site;

			if (site != null)
			{
				try
				{
					// Now we cast our site to an InternetExplorer object.  With this
					// object we can now hook into the event sink manager.  This
					// simply provides us a way to listen to various events that
					// IE is firing off.
					m_webBrowser = (WebBrowserClass)site;

					// In order to receive events from the browser, we have to use
					// the IConnectionPointContainer implementation on the browser
					// object.  First we need to get something that implements
					// UCOMIConnectionPointContainer.  Fortunately, the place
					// that all of is event handler is actually the class
					// itself.  So we need to Query the site object for a connection
					// point container.
					UCOMIConnectionPointContainer cpContainer =
						(UCOMIConnectionPointContainer)m_webBrowser;

					// Now get a connection point that handles events for a
					// particular interfaceID.  In this case, we're listening
					// for DWebBrowserEvents2.
					Guid interfaceID =
						typeof(DWebBrowserEvents2).GUID;
					// The cookie that Advise returns is the one Unadvise needs when the site is
					// detached.
					cpContainer.FindConnectionPoint(
						ref interfaceID,
						out m_cp);

					// There's also an m_webBrowser.Application object, which
					// points to the same thing as site...but FindConnectionPoint
					// can't take that object as a parameter because it expects
					// a param type of UCOMIConnectionPointContainer.

					m_iCookie = 0;
				#pragma warning disable 618
					m_cp.Advise(this, out m_iCookie);
				#pragma warning restore 618
				}
				catch (System.Runtime.InteropServices.COMException)
				{

				}

				// Cast the site object to an DWebBrowserEvents2_Event, which is the
				// type returned by the events property of the
				// CConnectionPoint class.  We do it this way to ensure
				// that we have the proper signatures for the various
				// events.
				m_WebBrowserEvents = (DWebBrowserEvents2_Event)m_webBrowser;
				m_WebBrowserEvents.BeforeNavigate2 += BeforeNavigate2_EventHandler;
				m_WebBrowserEvents.NavigateComplete2 += NavigateComplete2_EventHandler;
				m_WebBrowserEvents.DocumentComplete += DocumentComplete_EventHandler;
				m_WebBrowserEvents.NavigateError += NavigateError_EventHandler;
				m_WebBrowserEvents.NewWindow3 += NewWindow3_EventHandler;
				m_WebBrowserEvents.OnQuit += OnQuit;
				// Registers this window as a browser so that named-frame targeting and the shell
				// windows list can find it.
				m_webBrowser.RegisterAsBrowser = true;
			}
			else
			{
				// When site is null, we're being detached, so we need to release
				// all of our resources to this object.
				if (m_webBrowser != null)
				{
					// Releases our connection point.
					m_cp.Unadvise(m_iCookie);

					// Releases the web browser object.
					System.Runtime.InteropServices.Marshal.Release(
						System.Runtime.InteropServices.Marshal.GetIDispatchForObject(m_webBrowser));

					Release();
				}
			}
		}

		/// <summary>
		/// Returns the site pointer stored by SetSite.
		/// </summary>
		void IObjectWithSite.GetSite(ref Guid riid, out Object outSite)
		{
			outSite = m_site;
		}


		/// <summary>
		/// Used to release all site reference to the object.  I handlers
		/// are hooked, we need to unhook those too.
		/// </summary>
		protected void Release()
		{
			if (m_webBrowser != null)
			{
				try
				{
					if (receiver != null)
					{
						receiver.ReleaseReceiver();
					}
				}
				catch
				{
				}

				receiver = null;
				// Drops every managed reference to the browser COM object. Setting the field to
				// null makes a second Release call, for example from the finalizer, do nothing.
				System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_webBrowser);
				m_webBrowser = null;
			}
		}

		/// <summary>
		/// Called when navigation errors occur.
		/// </summary>
		protected void NavigateError_EventHandler(
			object pDisp,
			ref object URL,
			ref object TargetFrameName,
			ref object StatusCode,
			ref bool Cancel)
		{
			if (ignoreWebEvents)
			{
				return;
			}

			try
			{
				Trace("NavigateError(), URL: " + URL.ToString() + " Status Code: " + StatusCode.ToString());
			}
			catch
			{
			}
		}

		/// <summary>
		/// Determines whether the url carries the studentbrowser parameter.
		/// </summary>
		private bool isStudentbrowserUrl(string url)
		{
			if (url.Contains("studentbrowser"))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Runs as own thread and counts 30 second after which browsing desired url is started 
		/// </summary>
		private void TimeoutTimerrun()
		{
			try
			{
				// Thirty steps of one second each give a 30 second timeout. Aborting the thread
				// during a sleep ends up in the catch below.
				for (int x = 30000; x > 0; x -= 1000)
					Thread.Sleep(1000);
				Trace("TimerRun() Timeout occured, Stopping browsing");
				m_infoForm.Hide();
				m_webBrowser.Visible = true;

				// Ensures that we end up on blank (instead of busy page) on timeout
				if (receiver.GetFollowMode() == 0 && receiver.GetBrowsingMode() == 0 && !receiver.FindUrlFromList(m_webBrowser.LocationURL))
				{
					object noParam = System.Reflection.Missing.Value;
					m_webBrowser.Stop();
					m_webBrowser.Navigate("about:blank", ref noParam, ref noParam, ref noParam, ref noParam);
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				Trace("Timerun() Thread aborted");
			}
		}

		protected void BeforeNavigate2_EventHandler(
			object pDisp,
			ref object url,
			ref object Flags,
			ref object TargetFrameName,
			ref object PostData,
			ref object Headers,
			ref bool Cancel)
		{
			try
			{
				Trace("BeforeNavigate2_EventHandler(), URL: " + url.ToString());
			}
			catch
			{
			}

			//This locking prevents invalid framelist between breaks, but this can create
			//session problems which is also lit. Better to temporarily remove or
			//simply ignore cues with these locks.
			lock (receiver)
			{
				// A URL carrying "studentbrowser" is never loaded itself. It switches to active
				// mode, starts the receiver with the URL and is cancelled. Then the real page, if
				// any, is opened.
				if (isStudentbrowserUrl((string)url))
				{
					string url2open = "";
					Trace("BeforeNavigate2_EventHandler() Studentbrowser parameter detected");
					if (((string)url).Contains("hasparent"))
					{
						hasparent = true;
					}
					m_iBHOMode = 1;
					HookReceiverEvents();

					Trace("BeforeNavigate2_EventHandler() Initializing Receiver...");
					try
					{
						receiver.Init((string)url);
					}
					catch (System.Exception exc)
					{
						Trace(exc.Message);
					}
					//real stop and no async stop
					Cancel = true;
					ignoreWebEvents = false;
					Trace("BeforeNavigate2_EventHandler() Stop browser");
					m_webBrowser.Stop();

					// if exist correct page after strudentbrowser, navigate it.
					// else Go home
					if( ((string)url).StartsWith("http://studentbrowser"))
					{
						Trace("BeforeNavigate2_EventHandler() Go gome");
						Receiver_GoHomeEventHandler();
					}
					else
					{
						string id = "";
						string domain = "";

						if (receiver.IsCMCConnection(ref domain, ref id))
						{
							string[] parts = ((string)url).Split(new string[] { "?mode=studentbrowser" }, StringSplitOptions.None);

							if (parts.Length > 0)
							{
								url2open = parts[0];
							}
						}
						else
						{
							string[] parts = ((string)url).Split(new string[] { "%20studentbrowser" }, StringSplitOptions.None);

							if (parts.Length > 0)
							{
								url2open = parts[0];
							}
						}

						if (url2open != "")
						{
							Trace("BeforeNavigate2_EventHandler() Navigate to "+ url2open);
							object noParam = System.Reflection.Missing.Value;
							object aaNavigateURL = url2open;
							m_webBrowser.Navigate2(ref aaNavigateURL, ref noParam, ref noParam, ref noParam, ref noParam);
						}
					}

					return;
				}

				// normal mode
				// receiver not init in BHO
				else if (!m_ReceiverEventHooked)
				{
					Trace("BeforeNavigate2_EventHandler() no studentbrowser and receiver events not hooked. Connecting...");
					m_iBHOMode = 0;
					HookReceiverEvents();
					receiver.Init((string)url);
				}

				else
				{
					Trace("BeforeNavigate2_EventHandler() No studentbrowser parameter and receiver events were hooked. NO action.");
				}
			}

			// init old connection, No Alter Cookie Path
			string id2 = "";
			// The same variable is passed for both ref parameters, so whichever value is written
			// last is what it holds.
			if (receiver.IsCMCConnection(ref id2, ref id2))
			{
				HookReceiverEvents();
				receiver.Init("");
			}

			// ignoreWebEvents is cleared only in active (studentbrowser) mode. In the default mode
			// every check below is skipped.
			if (ignoreWebEvents)
				return;

			if (((string)url).StartsWith("javascript:"))
			{
				Trace("BeforeNavigate2_EventHandler() Javascript in URL detected, no processing just let continue");
				return;
			}

			// ---------------------------------- START FRAME LIST CHECK -------------------------------
			// frame list check
			NFrameList.CFrameList frameList = receiver.GetFrameList();
			ArrayList arrayList = frameList.GetArrayList();

			string Url = "";
			string Name = "";

			try
			{
				bool mainframe_updated = false;

				for (int i = 0; i < arrayList.Count; i++)
				{
					CFrame iframe = (CFrame)arrayList[i];
					Url = iframe.GetFrameUrl();
					Name = iframe.GetFrameName();
					//pDispDebug must be updated, but without not updating
					//disp, navigation to page sometimes fails.
					iframe.GetFramepDisp();

					Trace("BeforeNavigate2_EventHandler() Framelist details:");
					Trace("BeforeNavigate2_EventHandler() URL       : " + Url);
					Trace("BeforeNavigate2_EventHandler() Frame name: " + Name);

					// A frame whose name matches the navigation target takes the new disp, so
					// later navigations can reach that frame.
					if (TargetFrameName != null && Name.Equals(TargetFrameName.ToString()))
					{
						Trace("BeforeNavigate2_EventHandler() Updating disp for frame " + Name);

						mainframe_updated = true;
						iframe.SetFrameDisp(pDisp);
					}
					else if (Name.Equals("_MyMainFrame_"))
					{
						mainframe_updated = true;
						// The main frame entry takes the disp only when the event comes from the
						// top-level application object, not from a child frame.
						if (pDisp == m_webBrowser.IWebBrowser_get_Application())
						{
							Trace("BeforeNavigate2_EventHandler() Updating disp for MAINFRAME");

							iframe.SetFrameDisp(pDisp);
						}
					}
				}

				// Only browsing allowed URLs should be able to create new mainframe in followmode.
				// All other urls (direct click from page and address entering opens new clean window
				// which should be canceled if not already found in allowed list)
				if (receiver.GetFollowMode() == 1 &&
					!mainframe_updated)
				{
					Cancel = true;
					return;
				}
			}
			catch (Exception exc)
			{
				Trace("BeforeNavigate2_EventHandlers(), " + exc.ToString());
			}
			// ---------------------------------- END FRAME LIST CHECK -------------------------------

			if (receiver.GetFollowMode() == 1)
			{
				Trace("BeforeNavigate2_EventHandler() follow mode is true");
			}
			else
			{
				Trace("BeforeNavigate2_EventHandler() follow mode is false");
			}

			tUrl = (string)url;

			// Only the first navigation that gets this far is cancelled and sent to about:blank.
			// After that goHome stays false.
			if (goHome)
			{
				Trace("BeforeNavigate2_EventHandler() goHome is true");
				goHome = false;
				Cancel = true;
				Receiver_GoHomeEventHandler();
			}

			// When browsing is denied, every navigation except about:blank is cancelled and
			// redirected, unless follow mode or a teacher request is active.
			if (receiver.GetDenyBrowsing() &&
					receiver.GetFollowMode() == 0 &&
						!followRequest)
			{
				Trace("BeforeNavigate2_EventHandler() browsing is denied");
				string nextUrl = (string)url;
				if (nextUrl.CompareTo("about:blank") != 0)
				{
					Cancel = true;
					object noParam = System.Reflection.Missing.Value;
					m_webBrowser.Navigate("about:blank", ref noParam, ref noParam, ref noParam, ref noParam);
				}
			}

			try
			{
				// Determine if we need to suppress the navigation on some URL's.
				// Yes, there is some overhead to setting this up, but it's a necessary
				// evil to suppress browsing.
				string TheURL = (string)url;

				if (receiver.GetFollowMode() == 0)
				{
					// browsing is strict, hence a page must be listed in mobb.html
					if (receiver.GetBrowsingMode() == 0)
					{
						// In strict mode (0), an unlisted URL hides the browser and shows the info
						// form. A 30 second timer starts; DocumentComplete of the top-level frame
						// stops it, or the timeout restores the window.
						Trace("BeforeNavigate2_EventHandler() followmode is false and browsing mode is strict");

						if (TheURL.CompareTo("about:blank") != 0 && !receiver.FindUrlFromList(TheURL))
						{
							// Only one timer thread runs at a time. A running one is aborted
							// before a new one starts, which restarts the 30 seconds.
							if (timerthread != null && timerthread.IsAlive)
							{
								timerthread.Abort();
								timerthread = null;
							}
							timerthread = new System.Threading.Thread(new System.Threading.ThreadStart(TimeoutTimerrun));
							timerthread.Start();
							m_webBrowser.Visible = false;
							m_infoForm.Show();
						}
					}

					//now disallowed links are just dropped
					else if (receiver.GetBrowsingMode() == 1)
					{
						// In mode 1 the list works the other way: a URL found in the list is
						// blocked and replaced by about:blank.
						if (TheURL.CompareTo("about:blank") != 0 && receiver.FindUrlFromList(TheURL) && !followRequest)
						{
							object noParam = System.Reflection.Missing.Value;
							m_webBrowser.Stop();
							m_webBrowser.Navigate("about:blank", ref noParam, ref noParam, ref noParam, ref noParam);
							Cancel = true;
						}
					}
					else if (receiver.GetBrowsingMode() == -1)
					{
						// browing is free, just continue
					}
				}
				else
				{
					Trace("BeforeNavigate2_EventHandler() test followrequest");

					// follow mode on, browse limitations are not checked
					if (!followRequest)
					{
						Trace("BeforeNavigate2_EventHandler() followrequest is false, stop navigation");
						m_webBrowser.Stop();
						Cancel = true;
					}
					else
					{
						Trace("BeforeNavigate2_EventHandler() followrequest is true, continue navigation");
					}
				}
			}
			catch (System.Exception exc2)
			{
				Trace("BeforeNavigate2_EventHandler() Exception: " + exc2.ToString());
				// Basically eats the exception rather than throwing it back
				// to IE.  More than likely we will catch this exception in
				// the receiver class, so we're just going to throw a
				// normal COMException here.
				System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(E_FAIL);
			}
		}

		/// <summary>
		/// Run before new window is changed (e.g middle-click on anchor)
		/// </summary>
		protected void NewWindow3_EventHandler(
			ref object ppDisp,
			ref bool Cancel,
			uint dwFlags,
			String bstrUrlContext,
			String bstrUrl)
		{

			Trace("NewWindow3_EventHandler: URL " + bstrUrl);
			Trace("NewWindow3_EventHandler: ignoreWebEvents == " + ignoreWebEvents.ToString());
			if (ignoreWebEvents)
				return;

			// The new window is always cancelled. The existing application object is handed back
			// as ppDisp.
			ppDisp = m_webBrowser.IWebBrowser_get_Application();
			Cancel = true;


			if (!receiver.GetPopUp())
			{
				// When GetPopUp is false, the URL opens in a separate iexplore process.
				// "hasparent" keeps that child from relaunching itself in OnQuit.
				Process.Start("iexplore.exe", EscapeUrlForCommandLine(bstrUrl) + " studentbrowser hasparent");
			}
		}

		/// <summary>
		/// Percent-encodes whitespace, control characters and quotes so that the url
		/// stays a single argument on the iexplore command line.
		/// </summary>
		private static string EscapeUrlForCommandLine(string url)
		{
			// A null URL is returned as null.
			if (url == null)
			{
				return url;
			}

			StringBuilder sb = new StringBuilder(url.Length);
			foreach (char c in url)
			{
				// For example, a space becomes "%20" and a quote becomes "%22", so the URL cannot
				// break the command line into more arguments or add extra ones.
				if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"')
				{
					sb.Append(Uri.EscapeDataString(c.ToString()));
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Determines whether the disp is the WebBrowserApplication object
		/// </summary>
		/// <param name="pDisp">disp to check</param>
		/// <returns></returns>
		private bool IsTopLevelFrame(object pDisp)
		{
			return m_webBrowser.IWebBrowser_get_Application().Equals(pDisp);
		}

		private bool checkAndCorrect(Object pDisp, ref object URL)
		{
			IWebBrowser2 client = (IWebBrowser2)pDisp;
			string framelisturl = "";
			string framename = "";
			object framedisp = null;

			NFrameList.CFrameList frameList = receiver.GetFrameList();
			ArrayList arrayList = frameList.GetArrayList();


			Trace("NavigateComplete2_EventHandler(), frameList count " + arrayList.Count);

			// Each entry in the frame list holds the URL and disp that the teacher expects for one
			// frame.
			foreach (CFrame frame in arrayList)
			{
				framelisturl = frame.GetFrameUrl();
				framename = frame.GetFrameName();
				framedisp = frame.GetFramepDisp();
				try
				{
					Trace("DocumentComplete_EventHandler(), Frame details:");
					Trace("DocumentComplete_EventHandler(),\t\tFrame name      : " + framename);
					Trace("DocumentComplete_EventHandler(),\t\tOriginal URL    : " + URL);
					Trace("DocumentComplete_EventHandler(),\t\tCorrect URL     : " + framelisturl);
				}
				catch
				{
				}

				// Does frame need changes???
				if (pDisp.Equals(framedisp) &&
					!framelisturl.Equals(URL.ToString()) &&
					(framename.Equals("_MyMainFrame_") && m_webBrowser.IWebBrowser_get_Application() != framedisp ||
						!framename.Equals("_MyMainFrame_")))
				{
					Trace("DocumentComplete() Completed URL: " + URL);
					Trace("DocumentComplete() FrameList URL: " + framelisturl);

					object url = framelisturl;
					object TargetFrameName = framename;
					object NoParam = System.Reflection.Missing.Value;

					// The main frame is sent with no target name, so the navigation goes to the
					// client's own window.
					if (framename.Equals("_MyMainFrame_"))
					{
						TargetFrameName = NoParam;
					}

					client.Stop();
					client.Navigate2(ref url, ref NoParam, ref TargetFrameName, ref NoParam, ref NoParam);

					// Stops at the first redirected frame. Returns true only when no frame needed
					// a change.
					return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Called when navigation is complete.  For our purposes, we're simply
		/// going to spawn a new mItemback window for an items that we've navigated.
		/// This way, our back, and forward will respect the items that we're
		/// browsing.
		/// </summary>
		protected void NavigateComplete2_EventHandler(
			object pDisp,
			ref object URL)
		{
			if (ignoreWebEvents)
			{
				return;
			}

			Trace("NavigateComplete2_EventHandler(), URL: " + URL.ToString());

			// Frame URLs are corrected only while a teacher request or follow mode is active.
			if( followRequest || receiver.GetFollowMode() == 1 )
			{
				checkAndCorrect(pDisp, ref URL);
			}
		}

		/// <summary>
		/// Viimeistelee navigoinnin ja piilottaa infosivuston sekä näyttää internetselainikkunan tarvittaessa.
		/// </summary>
		/// <param name="pDisp"></param>
		/// <param name="URL"></param>
		protected void DocumentComplete_EventHandler(
			object pDisp,
			ref object URL)
		{
			// If ignoreWebEvents is set, don't do anything.
			if (ignoreWebEvents)
			{
				return;
			}

			// An empty or null URL is ignored. A URL that is not a string makes the cast throw.
			if (URL == null || (string)URL == "")
			{
				return;
			}

			try
			{
				Trace("DocumentComplete_EventHandler(), URL: " + URL.ToString());
			}
			catch
			{
			}

			if (receiver.GetDenyBrowsing() && receiver.GetFollowMode() == 0)
			{
				Trace("DocumentComplete_EventHandler(): Browsing is denied and follow mode is false");
				string url = (string)URL;
				if (url.CompareTo("about:blank") == 0)
				{
					Trace("DocumentComplete_EventHandler(): Browsing is denied and URL: about:blank");

					// This is the full path to the valid EXE file.
					Assembly exeAssembly = Assembly.GetExecutingAssembly();

					// Below, we create a Uri object from the path of the assembly.
					// We make use of the AbsolutePath property to be able to safely
					// convert it to a string without worrying about it containing 
					// escape characters.
					string path = exeAssembly.Location;
					int ind = path.LastIndexOf('\\');
					path = path.Substring(0, ind + 1);
					path = pathToFileURL(path);

					IHTMLDocument2 document = m_webBrowser.Document as IHTMLDocument2;

					// Replaces the blank document with the page content from the receiver. The
					// assembly directory is passed in so the page can find its local files.
					document.clear();
					document.writeln(receiver.GetDenyBrowsingPageContent(path));
					document.close();

					// The deny page counts as a finished load, so the pending timeout is stopped
					// and the browser shown again.
					if (timerthread != null && timerthread.IsAlive)
					{
						timerthread.Abort();
					}
					timerthread = null;
					m_infoForm.Hide();
					m_webBrowser.Visible = true;
				}
				else
				{
					Trace("DocumentComplete_EventHandler(): Browsing is denied, force to navigate to about:blank");
					object noParam = System.Reflection.Missing.Value;

					m_webBrowser.Stop();
					m_webBrowser.Navigate("about:blank", ref noParam, ref noParam, ref noParam, ref noParam);
				}
			}
			else
			{
				try
				{
					string url = (string)URL;

					// The first condition determines if we're dealing with the browser application
					// object.  It's an approximation of determining if the frame has fully loaded.
					// If it's equal, then everything should pretty much be done.
					if (m_webBrowser.IWebBrowser_get_Application() == pDisp)
					{
						Trace("DocumentComplete_EventHandler() frame is the topmost frame, meaning this was last frame/page to load");
						if (timerthread != null && timerthread.IsAlive)
						{
							timerthread.Abort();
						}
						timerthread = null;
						m_infoForm.Hide();
						m_webBrowser.Visible = true;

						if (url != null && url.CompareTo("about:blank") != 0 && receiver.GetFollowMode() == 0)
						{
							// The same rules as in BeforeNavigate2 are applied again after the
							// load: mode 1 blocks listed pages and mode 0 blocks unlisted ones,
							// unless the teacher requested the page.
							if (receiver.FindUrlFromList(url) &&
									receiver.GetBrowsingMode() == 1 &&
									!followRequest)
							{
								followRequest = false;
								object noParam = System.Reflection.Missing.Value;
								m_webBrowser.Stop();
								m_webBrowser.Navigate("about:blank", ref noParam, ref noParam, ref noParam, ref noParam);
							}
							if (!receiver.FindUrlFromList(url) &&
								receiver.GetBrowsingMode() == 0 &&
								!followRequest)
							{
								followRequest = false;
								object noParam = System.Reflection.Missing.Value;
								m_webBrowser.Stop();
								m_webBrowser.Navigate("about:blank", ref noParam, ref noParam, ref noParam, ref noParam);
							}
						}

						// The teacher request ends once the top-level document has loaded, so the
						// next navigation by the user is checked again.
						followRequest = false;

						// about:blank shows the allowed-sites page in strict mode, the
						// access-denied page in mode 1, and the home page in any other mode.
						if (url != null && url.CompareTo("about:blank") == 0 && receiver.GetFollowMode() == 0)
						{
							if (receiver.GetBrowsingMode() == 0)
							{
								// This is the full path to the valid EXE file.
								Assembly exeAssembly = Assembly.GetExecutingAssembly();

								// Below, we create a Uri object from the path of the assembly.
								// We make use of the AbsolutePath property to be able to safely
								// convert it to a string without worrying about it containing 
								// escape characters.
								string path = exeAssembly.Location;
								int ind = path.LastIndexOf('\\');
								path = path.Substring(0, ind + 1);
								path = pathToFileURL(path);

								Trace("Path: " + path);

								IHTMLDocument2 document = m_webBrowser.Document as IHTMLDocument2;
								document.clear();
								document.writeln(receiver.GetAllowedHtml(path));
								document.close();
							}
							else if (receiver.GetBrowsingMode() == 1)
							{
								// Resets the refreshed flag each time the denied page is written
								// in mode 1.
								receiver.SetSettingsRefreshed(false);

								// This is the full path to the valid EXE file.
								Assembly exeAssembly = Assembly.GetExecutingAssembly();

								// Below, we create a Uri object from the path of the assembly.
								// We make use of the AbsolutePath property to be able to safely
								// convert it to a string without worrying about it containing 
								// escape characters.
								string path = exeAssembly.Location;
								int ind = path.LastIndexOf('\\');
								path = path.Substring(0, ind + 1);
								path = pathToFileURL(path);

								IHTMLDocument2 document = m_webBrowser.Document as IHTMLDocument2;
								document.clear();
								document.writeln("<html>");
								document.writeln("<head><title>Sorry, this link is not allowed to use!</title></head>");
								document.writeln("<body style=\"margin:0\">");
								document.writeln("<table border=0 cellspacing=0 cellpadding=0 width=\"100%\">");
								document.writeln("<tr><td height=\"55\" bgcolor=\"#66a1db\">" +
														"<img src=\"res://Receiver.dll/JPG/109\" border=0></td></tr>");
								document.writeln("</table>");
								document.writeln("<br><br>");
								document.writeln("<table border=0 cellspacing=0 cellpadding=10 width=\"400\">");
								document.writeln("<tr><td width=50></td><td width=350 style=\"border: 1 solid #000000\" bgcolor=\"#f7c43b\">" +
									"<img src=\"res://Receiver.dll/GIF/108\" border=0><br><h3><center>Access to this web site has been denied.</center></h3></td></tr>");
								document.writeln("</table>");
								document.writeln("</body>");
								document.writeln("</html>");

								document.close();
							}
							else
							{
								Trace("DocumentComplete_EventHandler() about:blank with no mode set -> Sam, GoHome()");

								m_webBrowser.Stop();
								m_webBrowser.GoHome();
							}
						}
					}
					else
					{
						Trace("DocumentComplete_EventHandler(): Frame isn't the topmost frame, meaning this wasn't the last frame/page to load");
					}
				}
				catch (System.Exception exc)
				{
					Trace("DocumentComplete_EventHandler() " + exc.ToString());
					System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(E_FAIL);
				}
			}

			// followRequest is cleared here too, so it is reset even on the deny-browsing branch.
			if (m_webBrowser.IWebBrowser_get_Application() == pDisp)
			{
				followRequest = false;
			}			
		}

		/// <summary>
		/// Converts a local directory path to a file URL.
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		private String pathToFileURL(String url)
		{
			// replace backslash characters with forward slash characters
			String result = url.Replace('\\', '/');

			result = "file:///" + System.Web.HttpUtility.UrlDecode(result);

			return result;
		}

		/// <summary>
		/// This is necessary to clean up our instance properly.
		/// </summary>
		protected void OnQuit()
		{
			try
			{
				// Relaunches the student browser on the current page only when the teacher did not
				// order the quit, the helper is in active mode, and this window is not a child
				// window.
				if (m_Quit == false && m_iBHOMode == 1 && !hasparent)
				{
					string domaininurl = "";
					string idinurl = "";
					if (receiver.IsCMCConnection(ref domaininurl, ref idinurl))
					{
						// A CMC connection carries domain and id as query parameters. Otherwise
						// the plain "studentbrowser" argument is used.
						Process.Start("iexplore.exe", EscapeUrlForCommandLine(m_webBrowser.LocationURL) + "?mode=studentbrowser&domain=" + domaininurl + "&id=" + idinurl);
 			
					}
					else
					{
						Process.Start("iexplore.exe", EscapeUrlForCommandLine(m_webBrowser.LocationURL) + " studentbrowser");		
					}
				}
			}
			catch (System.Exception exc)
			{
				Trace("OnQuit caused an exception: " + exc.ToString());
			}
		}
		#endregion

		#region Register / Unregister

		//Register it for HKLM\..\Explorer\Browser Helper Objects
		[System.Runtime.InteropServices.ComRegisterFunction]
		public static void Register(System.Type t)
		{
			Microsoft.Win32.RegistryKey key;
			//BHO's CLSID

			String keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" +
				t.GUID.ToString("B");
			key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
			// NoExplorer = 1 makes only Internet Explorer load the helper, not Windows Explorer.
			key.SetValue("NoExplorer", 1, Microsoft.Win32.RegistryValueKind.DWord);
			key.Close();
		}

		//Unregister it
		[System.Runtime.InteropServices.ComUnregisterFunction]
		public static void Unregister(System.Type t)
		{

			String keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" +
				t.GUID.ToString("B");
			// DeleteSubKey throws if the key does not exist, so unregistering twice fails.
			Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(keyPath);
		}
		#endregion
	}
	#endregion
}
