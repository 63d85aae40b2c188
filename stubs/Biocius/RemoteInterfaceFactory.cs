// Stand-in for the Biocius remote object transport: TCP, one request line "method<TAB>in-args",
// one reply line "return<TAB>out-values" or "ERROR<TAB>message".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Biocius.RemoteInterfaceFactory
{
	public class RemoteInterfaceFactory
	{
		private string _ipaddr;
		private int _port;

		public RemoteInterfaceFactory(string ipaddr, string port)
		{
			_ipaddr = ipaddr;
			_port = int.Parse(port);
		}

		/// <summary>
		/// A client of interface type T whose every call is a call to the server at ipaddr:port.
		/// </summary>
		public T CreateRemoteInterface<T>(Type type)
		{
			RemoteProxy proxy = (RemoteProxy)DispatchProxy.Create(type, typeof(RemoteProxy));
			proxy.IPAddr = _ipaddr;
			proxy.Port = _port;
			return (T)(object)proxy;
		}
	}

	public class RemoteProxy : DispatchProxy
	{
		public string IPAddr;
		public int Port;

		protected override object Invoke(MethodInfo method, object[] args)
		{
			ParameterInfo[] pars = method.GetParameters();
			List<string> words = new List<string> { method.Name };
			for (int i = 0; i < pars.Length; i++)
				if (!pars[i].IsOut)
					words.Add(Remote.Format(args[i]));

			string[] reply = Remote.Call(IPAddr, Port, string.Join("\t", words)).Split('\t');
			if (reply[0] == "ERROR")
				throw new Exception(reply[1]);

			int n = 1;
			for (int i = 0; i < pars.Length; i++)
				if (pars[i].IsOut)
					args[i] = Remote.Parse(reply[n++], pars[i].ParameterType);
			return Remote.Parse(reply[0], method.ReturnType);
		}
	}

	public static class Remote
	{
		/// <summary>
		/// Serves the methods of interface type on 127.0.0.1:port (0: any free port), each call run
		/// on impl; returns the port.
		/// </summary>
		public static int Serve(int port, Type type, object impl)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Background(() => {
				while (true) {
					TcpClient client = listener.AcceptTcpClient();
					Background(() => Answer(client, type, impl));
				}
			});
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		/// <summary>
		/// Sends one request line to ipaddr:port and returns the reply line; a refused connection
		/// throws.
		/// </summary>
		public static string Call(string ipaddr, int port, string line)
		{
			using (TcpClient client = new TcpClient(ipaddr, port)) {
				StreamWriter writer = new StreamWriter(client.GetStream());
				writer.WriteLine(line);
				writer.Flush();
				return new StreamReader(client.GetStream()).ReadLine();
			}
		}

		private static void Answer(TcpClient client, Type type, object impl)
		{
			using (client) {
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream());
				string line;
				while ((line = reader.ReadLine()) != null) {
					writer.WriteLine(Dispatch(line, type, impl));
					writer.Flush();
				}
			}
		}

		private static string Dispatch(string line, Type type, object impl)
		{
			try {
				string[] words = line.Split('\t');
				MethodInfo method = type.GetMethod(words[0]);
				if (method == null)
					throw new Exception("no method " + words[0]);

				ParameterInfo[] pars = method.GetParameters();
				object[] args = new object[pars.Length];
				int n = 1;
				for (int i = 0; i < pars.Length; i++)
					if (!pars[i].IsOut)
						args[i] = Parse(words[n++], pars[i].ParameterType);

				List<string> reply = new List<string> { Format(method.Invoke(impl, args)) };
				for (int i = 0; i < pars.Length; i++)
					if (pars[i].IsOut)
						reply.Add(Format(args[i]));
				return string.Join("\t", reply);
			} catch (Exception ex) {
				if (ex is TargetInvocationException)
					ex = ex.InnerException;
				return "ERROR\t" + ex.Message;
			}
		}

		internal static object Parse(string word, Type type)
		{
			if (type.IsByRef)
				type = type.GetElementType();
			return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
		}

		internal static string Format(object val)
		{
			return Convert.ToString(val, CultureInfo.InvariantCulture);
		}

		private static void Background(ThreadStart start)
		{
			Thread thread = new Thread(start);
			thread.IsBackground = true;
			thread.Start();
		}
	}
}
