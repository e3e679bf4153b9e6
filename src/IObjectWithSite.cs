using System;
using System.Runtime.InteropServices;

namespace Observer
{
	/// <summary>
	/// The COM interface through which Internet Explorer hands its site to a browser helper object.
	/// </summary>
	[
	ComVisible(true),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
	Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")
	]
	public interface IObjectWithSite
	{
		void SetSite([MarshalAs(UnmanagedType.IUnknown)] Object site);

		void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out Object outSite);
	}
}
