// Stand-in for the Biocius component framework: the base class of a component process, with its
// config file, its log file, the publishing of its remote interface and its task loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Biocius.BTIF;
using Biocius.RemoteInterfaceFactory;

namespace Biocius.Component
{
	/// <summary>
	/// "KEY value" lines; '#' starts a comment.
	/// </summary>
	public class ConfigFile
	{
		private Dictionary<string, string> _vals = new Dictionary<string, string>();

		public ConfigFile(string[] lines)
		{
			foreach (string line in lines) {
				string[] words = line.Split('#')[0].Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 2)
					_vals[words[0]] = words[1].Trim();
			}
		}

		public bool GetConfigVal(string key, ref string val)
		{
			string found;
			if (!_vals.TryGetValue(key, out found))
				return false;
			val = found;
			return true;
		}

		public bool GetConfigVal(string key, ref double val)
		{
			string found = null;
			double number;
			if (!GetConfigVal(key, ref found)
				|| !double.TryParse(found, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				return false;
			val = number;
			return true;
		}

		public void GetConfigValDefault(string key, ref double val, double defaultVal)
		{
			if (!GetConfigVal(key, ref val))
				val = defaultVal;
		}
	}

	public class Component
	{
		protected string _name;
		protected IComponent_ENUMS.COMPONENT_STATE _state;
		protected IComponent_ENUMS.LOG_LEVEL _log_level = IComponent_ENUMS.LOG_LEVEL.DEBUG;
		protected ConfigFile _cfg_file;
		private string _logname;
		private object _logLock = new object();

		public Component()
		{}

		public Component(string name, string logname, string cfgname)
		{
			_name = name;
			_logname = logname;
		}

		/// <summary>
		/// Makes the component from its arguments: name, log file, config file. The component's
		/// constructor runs it, so this returns only when the constructor throws.
		/// </summary>
		public static void main<T>(List<string> args)
		{
			Activator.CreateInstance(typeof(T), args[0], args[1], args[2]);
		}

		public virtual int load_config(string path, out int success)
		{
			success = 0;
			try {
				_cfg_file = new ConfigFile(File.ReadAllLines(path));
			} catch (Exception) {
				_cfg_file = new ConfigFile(new string[0]);
				success = 1;
			}
			return (success);
		}

		/// <summary>
		/// Publishes the server under the component's name to this process and, when the config
		/// has a PORT, serves it on 127.0.0.1:PORT.
		/// </summary>
		protected void init_iserver(MassSpecIFS server)
		{
			MassSpecIFS.Published[_name] = server;

			double port = 0;
			if (_cfg_file.GetConfigVal("PORT", ref port))
				Remote.Serve((int)port, typeof(IMassSpec), server.Impl);
		}

		public void log_msg(string str)
		{
			log_msg(str, (int)IComponent_ENUMS.LOG_LEVEL.INFO);
		}

		public virtual int log_msg(string str, int msg_level)
		{
			if (msg_level <= (int)_log_level) {
				lock (_logLock) {
					File.AppendAllText(_logname, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ")
						+ str + Environment.NewLine);
				}
			}
			return (0);
		}

		protected virtual bool initialize()
		{
			return true;
		}

		protected virtual void task_loop()
		{}

		protected void run()
		{
			while (true) {
				task_loop();
				Thread.Sleep(100);
			}
		}
	}
}
