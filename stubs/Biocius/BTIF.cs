// Stand-in for the Biocius remote interfaces: the mass spectrometer interface that a component
// offers the RapidFire system, the RapidFire interface it calls back, and their enums.
using System.Collections.Concurrent;

namespace Biocius.BTIF
{
	public static class IComponent_ENUMS
	{
		public enum LOG_LEVEL { ERROR = 0, INFO, DEBUG }
		public enum COMPONENT_STATE { INACTIVE, ACTIVE }
	}

	public static class IMassSpec_ENUMS
	{
		public enum ACQSTATUS { READY, STARTED, EQUILIBRATED, ERROR }
	}

	public interface IMassSpec
	{
		int connect_rem_server(string ipaddr, int port);
		int connect_mass_spec(string ipaddr, int port);
		int disconnect();
		int is_connected_rem_server(out int success);
		int is_connected_mass_spec(out int success);
		int equilibrate();
		int max_equilibrate_time(out int sec);
		int start_acq(out double delay);
		int stop_acq();
		int get_instrument_name(out string name);
		int get_acq_status(out int status);
		int standby();
		int set_sample(string batch_id, string seq_name, string method);
		int RunWorkList();
		int StopWorkList();
		int GetWorkListStatus(out int val);
		int MassHunterBusy(out int val);
		int GetLastError(out int ecode);
		int GetErrorMsg(int ecode, out string msg);
		int log_msg(string str, int msg_level);
	}

	public interface RapidFireIF
	{
		bool initialize(string name);
		int log_msg(string msg, int msg_level);
		int stop_batch_run(int code, string msg);
	}

	/// <summary>
	/// The server side of IMassSpec; Component.init_iserver publishes it under the component's name.
	/// </summary>
	public class MassSpecIFS
	{
		public static ConcurrentDictionary<string, MassSpecIFS> Published = new ConcurrentDictionary<string, MassSpecIFS>();

		public IMassSpec Impl;

		public MassSpecIFS(string name, IMassSpec impl)
		{
			Impl = impl;
		}
	}

	/// <summary>
	/// A client of the IMassSpec server published in this process.
	/// </summary>
	public class MassSpecIF
	{
		private IMassSpec _impl;

		public bool initialize(string name)
		{
			MassSpecIFS server;
			if (MassSpecIFS.Published.TryGetValue(name, out server))
				_impl = server.Impl;
			return (_impl != null);
		}

		public int log_msg(string msg, int msg_level)
		{
			if (_impl == null)
				return (1);
			return _impl.log_msg(msg, msg_level);
		}
	}
}
