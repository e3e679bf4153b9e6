using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Receiver
{
	/// <summary>
	/// Delivers the commands and settings of the teacher application to the helper. The teacher
	/// speaks over TCP in UTF-8 lines of tab-separated fields.
	/// </summary>
	public class CReceiver
	{
		public delegate void EventHandlerGoToFrame(string aURL, string aFrame, string aFramePostData, string aHeader, bool reset);
		public delegate void EventHandlerSetToolBar(int aValue);
		public delegate void EventHandlerIEQuit();
		public delegate void EventHandlerGoHome();
		public delegate void EventHandlerStopNavigation();
		public delegate int EventHandlerGetBHOMode();
		public delegate void EventHandlerBrowsingModeChanged(bool a_bStrict);

		public event EventHandlerGoToFrame GoToFrameEventHandler;
		public event EventHandlerSetToolBar SetToolBarEventHandler;
		public event EventHandlerIEQuit IEQuitEventHandler;
		public event EventHandlerGoHome GoHomeEventHandler;
		public event EventHandlerStopNavigation StopNavigation;
		public event EventHandlerGetBHOMode GetBHOMode;
		public event EventHandlerBrowsingModeChanged BrowsingModeChanged;

		private TcpClient connection = null;
		private StreamWriter writer = null;

		// Given by a CMC address: page?mode=studentbrowser&domain=D&id=I
		private bool cmc = false;
		private string domain = "";
		private string id = "";

		// The settings of the teacher application.
		private int browsingMode = -1;
		private int followMode = 0;
		private bool denyBrowsing = false;
		private string denyMessage = "";
		private bool popUp = false;
		private string[] urls = new string[0];
		private NFrameList.CFrameList frameList = new NFrameList.CFrameList();
		private bool settingsRefreshed = false;

		/// <summary>
		/// Connects to the teacher application at TEACHER_ADDRESS (host:port), unless connected
		/// already, and greets it with the domain and id of a CMC address.
		/// </summary>
		public void Init(string url)
		{
			lock (this)
			{
				if (connection != null)
				{
					return;
				}

				int query = url.IndexOf("?mode=studentbrowser&");
				if (query >= 0)
				{
					NameValueCollection values = HttpUtility.ParseQueryString(url.Substring(query + 1));
					cmc = values["domain"] != null && values["id"] != null;
					domain = values["domain"] ?? "";
					id = values["id"] ?? "";
				}

				string address = Environment.GetEnvironmentVariable("TEACHER_ADDRESS");
				if (address == null)
				{
					throw new InvalidOperationException("TEACHER_ADDRESS (host:port of the teacher application) is not set");
				}
				int colon = address.LastIndexOf(':');
				connection = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
				writer = new StreamWriter(connection.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
				writer.WriteLine("HELLO\t" + domain + "\t" + id);
				new Thread(Read) { IsBackground = true }.Start(connection.GetStream());
			}
		}

		/// <summary>
		/// Closes the connection to the teacher application.
		/// </summary>
		public void ReleaseReceiver()
		{
			lock (this)
			{
				if (connection != null)
				{
					connection.Close();
					connection = null;
				}
			}
		}

		public bool IsCMCConnection(ref string domain, ref string id)
		{
			if (cmc)
			{
				domain = this.domain;
				id = this.id;
			}
			return cmc;
		}

		public int GetBrowsingMode()
		{
			return browsingMode;
		}

		public int GetFollowMode()
		{
			return followMode;
		}

		public bool GetDenyBrowsing()
		{
			return denyBrowsing;
		}

		public bool GetPopUp()
		{
			return popUp;
		}

		public NFrameList.CFrameList GetFrameList()
		{
			return frameList;
		}

		public void SetSettingsRefreshed(bool refreshed)
		{
			settingsRefreshed = refreshed;
		}

		/// <summary>
		/// True when url starts with a listed address, case ignored.
		/// </summary>
		public bool FindUrlFromList(string url)
		{
			return urls.Any(listed => url.StartsWith(listed, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A page that links the allowed addresses. path is the install folder's file URL.
		/// </summary>
		public string GetAllowedHtml(string path)
		{
			StringBuilder html = new StringBuilder(PageStart(path, "Allowed sites") + "<h3>Only these sites are allowed:</h3>");
			foreach (string url in urls)
			{
				html.Append("<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + HttpUtility.HtmlEncode(url) + "</a><br>");
			}
			return html + "</body></html>";
		}

		/// <summary>
		/// A page that says browsing is denied, with the teacher's message.
		/// </summary>
		public string GetDenyBrowsingPageContent(string path)
		{
			return PageStart(path, "Browsing denied") + "<h3>Browsing is denied.</h3><p>" + HttpUtility.HtmlEncode(denyMessage) + "</p></body></html>";
		}

		private static string PageStart(string path, string title)
		{
			return "<html><head><base href=\"" + HttpUtility.HtmlAttributeEncode(path) + "\"><title>" + title + "</title></head><body>";
		}

		/// <summary>
		/// Reads the teacher's lines until the connection closes.
		/// </summary>
		private void Read(object stream)
		{
			try
			{
				StreamReader reader = new StreamReader((Stream)stream, Encoding.UTF8);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					try
					{
						Apply(line.Split('\t'));
					}
					catch (Exception exc)
					{
						Logger.LoggerClient.Log.LogInformation("Receiver", "Line " + line + " failed: " + exc);
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		private void Apply(string[] fields)
		{
			switch (fields[0])
			{
				case "GOTO":
					GoToFrameEventHandler?.Invoke(fields[1], fields[2], fields[3], fields[4], fields[5] == "1");
					break;
				case "TOOLBAR":
					SetToolBarEventHandler?.Invoke(int.Parse(fields[1]));
					break;
				case "HOME":
					GoHomeEventHandler?.Invoke();
					break;
				case "STOP":
					StopNavigation?.Invoke();
					break;
				case "QUIT":
					IEQuitEventHandler?.Invoke();
					break;
				case "BHOMODE":
					if (GetBHOMode != null)
					{
						writer.WriteLine("BHOMODE\t" + GetBHOMode());
					}
					break;
				case "MODE":
					int mode = int.Parse(fields[1]);
					Set(() => browsingMode = mode);
					BrowsingModeChanged?.Invoke(mode == 0);
					break;
				case "FOLLOW":
					Set(() => followMode = int.Parse(fields[1]));
					break;
				case "DENY":
					Set(() =>
					{
						denyBrowsing = fields[1] == "1";
						denyMessage = fields.Length > 2 ? fields[2] : "";
					});
					break;
				case "POPUP":
					Set(() => popUp = fields[1] == "1");
					break;
				case "URLS":
					Set(() => urls = fields.Skip(1).Where(url => url != "").ToArray());
					break;
				case "FRAMES":
					NFrameList.CFrameList frames = new NFrameList.CFrameList();
					for (int i = 1; i + 1 < fields.Length; i += 2)
					{
						frames.GetArrayList().Add(new CFrame(fields[i], fields[i + 1]));
					}
					Set(() => frameList = frames);
					break;
			}
		}

		/// <summary>
		/// Applies a setting under the lock that BeforeNavigate2 takes on the receiver.
		/// </summary>
		private void Set(Action apply)
		{
			lock (this)
			{
				apply();
				settingsRefreshed = true;
			}
		}
	}
}
