/*
 * Tests that host BrowserMonitor on the browser object, the way Internet Explorer does, while a
 * loopback TcpListener plays the teacher application. The constructor publishes the listener's
 * port in TEACHER_ADDRESS and attaches the helper with SetSite. Start then opens a student-browser
 * address, accepts the helper's connection and reads its greeting. Send pushes teacher lines and
 * waits for a BHOMODE reply before the test checks LocationURL and Document.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Observer;
using SHDocVw;
using Xunit;

// The tests share TEACHER_ADDRESS and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Hosts BrowserMonitor as the browser does, and plays the teacher application on 127.0.0.1.
/// </summary>
public class BrowserMonitorTests : IDisposable
{
	/// <summary>
	/// Port 0 lets the system pick a free port; the constructor then reads the real port back from
	/// LocalEndpoint.
	/// </summary>
	private readonly TcpListener teacher = new TcpListener(IPAddress.Loopback, 0);
	private readonly WebBrowserClass browser = new WebBrowserClass();
	private TcpClient connection;
	private StreamReader fromHelper;
	private StreamWriter toHelper;

	public BrowserMonitorTests()
	{
		teacher.Start();
		Environment.SetEnvironmentVariable("TEACHER_ADDRESS", "127.0.0.1:" + ((IPEndPoint)teacher.LocalEndpoint).Port);
		BrowserMonitor helper = new BrowserMonitor();
		// There is no COM here, so the helper's finalizer is suppressed, because its Release would
		// throw.
		GC.SuppressFinalize(helper);
		((IObjectWithSite)helper).SetSite(browser);
	}

	public void Dispose()
	{
		connection?.Close();
		teacher.Stop();
	}

	/// <summary>
	/// Starts the student browser at address and returns the greeting that the teacher reads.
	/// </summary>
	private string Start(string address)
	{
		Navigate(address);
		connection = teacher.AcceptTcpClient();
		// If the helper never answers, ReadLine throws after 10 seconds instead of hanging the
		// test run.
		connection.ReceiveTimeout = 10000;
		fromHelper = new StreamReader(connection.GetStream(), Encoding.UTF8);
		// The default StreamWriter encoding is UTF-8 without a byte order mark, which matches the
		// UTF-8 reader on the receiver side; AutoFlush sends each line at once.
		toHelper = new StreamWriter(connection.GetStream()) { AutoFlush = true };
		return fromHelper.ReadLine();
	}

	private void Navigate(string address)
	{
		object none = Missing.Value;
		browser.Navigate(address, ref none, ref none, ref none, ref none);
	}

	/// <summary>
	/// Sends the teacher's lines, then waits until the receiver has handled them: it answers
	/// BHOMODE only after every line before it.
	/// </summary>
	private void Send(params string[] lines)
	{
		foreach (string line in lines)
		{
			toHelper.WriteLine(line);
		}
		toHelper.WriteLine("BHOMODE");
		// Every test expects the helper to report mode 1, so any other reply fails the test here.
		Assert.Equal("BHOMODE\t1", fromHelper.ReadLine());
	}

	[Fact]
	public void RegisterAddsTheHelperForInternetExplorerOnlyAndUnregisterRemovesIt()
	{
		string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{8ded42fe-ebce-48fb-9dcb-70315c82a910}";
		BrowserMonitor.Register(typeof(BrowserMonitor));
		using (RegistryKey added = Registry.LocalMachine.OpenSubKey(key))
		{
			Assert.Equal(1, added.GetValue("NoExplorer"));
		}
		BrowserMonitor.Unregister(typeof(BrowserMonitor));
		Assert.Null(Registry.LocalMachine.OpenSubKey(key));
	}

	[Fact]
	public void StudentBrowserAddressConnectsToTheTeacherAndGoesHome()
	{
		// The address has no "?mode=studentbrowser&" query, so the domain and id stay empty and
		// the greeting ends in two empty tab fields.
		Assert.Equal("HELLO\t\t", Start("http://a.test/%20studentbrowser"));
		Assert.Equal("about:home", browser.LocationURL);
	}

	[Fact]
	public void CmcAddressGreetsTheTeacherWithDomainAndId()
	{
		// The query gives domain=D and id=I, and these are passed on to the teacher as the second
		// and third fields.
		Assert.Equal("HELLO\tD\tI", Start("http://a.test/?mode=studentbrowser&domain=D&id=I"));
		Assert.Equal("about:home", browser.LocationURL);
	}

	[Fact]
	public void StudentBrowserStartsEvenWhenTheTeacherIsUnreachable()
	{
		// With the listener stopped the helper's connection is refused, yet the navigation must
		// still end on the home page.
		teacher.Stop();
		Navigate("http://a.test/%20studentbrowser");
		Assert.Equal("about:home", browser.LocationURL);
	}

	[Fact]
	public void TeacherCommandsSteerTheBrowser()
	{
		bool quit = false;
		browser.OnQuit += () => quit = true;
		Start("http://a.test/%20studentbrowser");
		// The GOTO fields are address, frame, post data, header and reset flag; "0" means no
		// reset.
		Send("GOTO\thttp://b.test/\t_MyMainFrame_\t\t\t0", "TOOLBAR\t0");
		Assert.Equal("http://b.test/", browser.LocationURL);
		Assert.Equal(0, browser.ToolBar);
		Send("QUIT");
		Assert.True(quit);
	}

	[Fact]
	public void RefreshReloadsThePageAndUnknownLinesAreIgnored()
	{
		Start("http://a.test/%20studentbrowser");
		object before = browser.Document;
		// No address changes, but a new Document shows that a navigation ran; NONSENSE matches no
		// case in the receiver's switch.
		Send("GOTO\trefresh\t_MyMainFrame_\t\t\t0", "NONSENSE\t1");
		Assert.Equal("about:home", browser.LocationURL);
		Assert.NotSame(before, browser.Document);
	}

	[Fact]
	public void AllowedListKeepsListedPagesAndSendsOthersToTheAllowedSitesPage()
	{
		Start("http://a.test/%20studentbrowser");
		Send("URLS\thttp://a.test/", "MODE\t0");
		Navigate("http://A.test/page");
		Assert.Equal("http://A.test/page", browser.LocationURL);
		Navigate("http://b.test/");
		Assert.Equal("about:blank", browser.LocationURL);
		Assert.Contains("<a href=\"http://a.test/\">", browser.Document.ToString());
	}

	[Fact]
	public void BlockedListSendsListedPagesToTheAccessDeniedPage()
	{
		Start("http://a.test/%20studentbrowser");
		Send("URLS\thttp://a.test/", "MODE\t1");
		Navigate("http://b.test/");
		Assert.Equal("http://b.test/", browser.LocationURL);
		Navigate("http://a.test/page");
		Assert.Equal("about:blank", browser.LocationURL);
		Assert.Contains("Access to this web site has been denied.", browser.Document.ToString());
	}

	[Fact]
	public void DenyBrowsingShowsTheTeachersMessage()
	{
		Start("http://a.test/%20studentbrowser");
		Send("DENY\t1\tEyes on the board");
		Navigate("http://b.test/");
		Assert.Equal("about:blank", browser.LocationURL);
		Assert.Contains("Eyes on the board", browser.Document.ToString());
	}

	[Fact]
	public void FollowModeCancelsTheStudentsNavigationAndLetsTheTeachersThrough()
	{
		Start("http://a.test/%20studentbrowser");
		// FRAMES takes name and address pairs; a trailing unpaired field would be dropped.
		Send("FRAMES\t_MyMainFrame_\thttp://a.test/", "FOLLOW\t1");
		Navigate("http://b.test/");
		Assert.Equal("about:home", browser.LocationURL);
		Send("GOTO\thttp://c.test/\t_MyMainFrame_\t\t\t0");
		Assert.Equal("http://c.test/", browser.LocationURL);
	}

	[Fact]
	public void NewWindowIsCancelled()
	{
		Start("http://a.test/%20studentbrowser");
		Send("POPUP\t1");
		Assert.False(browser.NewWindow("http://b.test/"));
	}
}
