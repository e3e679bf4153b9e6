// Stand-in for the .NET Framework's regasm.exe, which doesn't exist here: `regasm.exe PATH` runs
// every [ComRegisterFunction] method of the assembly's types with its type, `regasm.exe PATH /u`
// every [ComUnregisterFunction] method.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

static class Program
{
	static void Main(string[] args)
	{
		bool unregister = Array.IndexOf(args, "/u") >= 0;
		Type attribute = unregister ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
		foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes())
		{
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
			{
				if (method.IsDefined(attribute, false))
				{
					try
					{
						method.Invoke(null, new object[] { type });
					}
					catch (TargetInvocationException exc)
					{
						Console.Error.WriteLine("regasm: " + exc.InnerException.Message);
						Environment.Exit(1);
					}
					Console.WriteLine((unregister ? "Unregistered " : "Registered ") + type.FullName);
				}
			}
		}
	}
}
