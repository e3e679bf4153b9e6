using System.Collections;

namespace NFrameList
{
	/// <summary>
	/// The frames that the teacher application expects the page to show.
	/// </summary>
	public class CFrameList
	{
		private readonly ArrayList frames = new ArrayList();

		public ArrayList GetArrayList()
		{
			return frames;
		}
	}
}

/// <summary>
/// One frame of the list: its name, the address the teacher expects in it and the browser's disp
/// for it.
/// </summary>
public class CFrame
{
	private readonly string name;
	private readonly string url;
	private object pDisp = null;

	public CFrame(string name, string url)
	{
		this.name = name;
		this.url = url;
	}

	public string GetFrameName()
	{
		return name;
	}

	public string GetFrameUrl()
	{
		return url;
	}

	public object GetFramepDisp()
	{
		return pDisp;
	}

	public void SetFrameDisp(object pDisp)
	{
		this.pDisp = pDisp;
	}
}
