/*
 * Hosts the component process: Main hands startup to Component.main, and the constructor loads
 * config, starts the MassSpecIFS server and creates a MassHunterTaskThread that shares one
 * SharedData. Most public IMassSpec calls store parameters in SharedData, queue an OPERATIONS
 * value and return 0 at once. task_loop starts the worker when it is idle and work is queued, and
 * status calls read the SharedData fields the worker updates. Callers therefore learn outcomes by
 * polling, through is_connected_*, get_acq_status, GetLastError and GetErrorMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Biocius.BTIF;
using Biocius.Component;
using AGTPICLAUNCHERLib;
using AGTPICENGINELib;
using AGTPICWORKLISTLib;
using AGTINSTMANAGERLib;
using INSTIFACETYPELIBLib;
using Biocius.RemoteInterfaceFactory;
using RFMassHunterS_TOF.Properties;



namespace RFMassHunterS
{
	public class RFMassHunterS : Component, IMassSpec
	{

		/// <summary>
		/// Values queued for MassHunterTaskThread.ThreadMain; NOOP has no handler there and is
		/// logged as unhandled.
		/// </summary>
		public enum OPERATIONS {NOOP=0, 
			ConnectRemServer, 
			ConnectMassSpec, 
			AddSampleToWorkList, 
			RunWorkList, 
			StopWorkList, 
			Standby, 
			Equilibrate, 
			Disconnect};

		private MassHunterTaskThread _mhTask;



		/// <summary>
		/// Marks the main thread as a single-threaded COM apartment.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try {

				List<string> str_args = new List<string>(args);

				// Any exception thrown while starting the component is written to stderr, and the
				// process exits with 1.
				Biocius.Component.Component.main<RFMassHunterS>(str_args) ;

			} catch (Exception e) {
				Console.Error.WriteLine(e);
				Environment.ExitCode = 1;
			}

		}


		/// <summary>
		/// Initialized with the field, so it exists before the constructor body runs and is handed
		/// to _mhTask.
		/// </summary>
		private SharedData _sharedData = new SharedData();


		public RFMassHunterS()
		{}

		/// <summary>
		/// The setup order matters: config must be loaded first, because set_sample and the path
		/// checks use DataDirectory and MethodDirectory, and the state is set ACTIVE and run() is
		/// called only after the server and _mhTask are ready.
		/// </summary>
		public RFMassHunterS(string name, string logname, string cfgname) : base(name, logname, cfgname)
		{
			int ival;

			load_config(cfgname, out ival);
			if (ival != 0) {
				throw new Exception("RFMassHunterS Constructor -- Failed to load config file " 
					+ cfgname);
			} 

			// set up the components server interface
			// NOTE:  We have to use a different interface
			// because we are deriving from Component and
			// Component implments the ComponentIF interface

			init_iserver(
				new MassSpecIFS(_name, this));
			log_msg("RFMassHunterS constructor started iserver using interface name = " + _name);


			_mhTask = new MassHunterTaskThread(_sharedData);

			if (!initialize()) {
				throw new Exception("Failed to initialize");
			}

			_state = IComponent_ENUMS.COMPONENT_STATE.ACTIVE;
			run() ;
		}
		
		protected override bool initialize()
		{
			_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.READY;

			return true;
		}
	
		/// <summary>
		/// Reads five required keys and collects the missing ones into a single exception. For
		/// example, if METHOD_DIRECTORY and STARTACQ_TIMEOUT are missing, the message is "Missing
		/// cfg vals :  METHOD_DIRECTORY STARTACQ_TIMEOUT". TRACE_MASSHUNTER_ERROR is optional,
		/// defaults to 0, and is enabled only by exactly 1.
		/// </summary>
		public override int load_config(string path, out int success)
		{
			base.load_config(path, out success);
			string strVal = null;
			double dblVal=0;
			string missingCfgVals="";

			string configKey="BASE_DATA_DIR";
			if(_cfg_file.GetConfigVal(configKey, ref strVal))
			{
				_sharedData.DataDirectory = strVal;
			}
			else  
				missingCfgVals += configKey;

			configKey = "METHOD_DIRECTORY";
			if(_cfg_file.GetConfigVal(configKey, ref strVal))
			{
				_sharedData.MethodDirectory = strVal;
			}
			else
				missingCfgVals += " " + configKey;

			configKey = "EQUILIBRATE_METHOD";
			if(_cfg_file.GetConfigVal(configKey, ref strVal))
			{
				_sharedData.EquilibrateMethod = strVal;
			}
			else
				missingCfgVals += " " + configKey;

			configKey = "EQUILIBRATE_TIMEOUT";
			if(_cfg_file.GetConfigVal(configKey, ref dblVal))
			{
				_sharedData.EquilibrateTimeout = dblVal;
			}
			else
				missingCfgVals += " " + configKey;

			configKey = "STARTACQ_TIMEOUT";
			if(_cfg_file.GetConfigVal(configKey, ref dblVal))
			{
				_sharedData.StartAcqTimeout = dblVal;
			}
			else
				missingCfgVals += " " + configKey;
			
			configKey = "TRACE_MASSHUNTER_ERROR";
			_cfg_file.GetConfigValDefault(configKey, ref dblVal, 0);
			if(dblVal == 1)
				_sharedData.TraceMassHunterError = true;

			if(missingCfgVals != "")
				throw new Exception("Missing cfg vals : " + missingCfgVals);

			return (0);
		}

		/// <summary>
		/// Starts a worker only when none is alive and the queue is non-empty, so at most one
		/// operation runs at a time.
		/// </summary>
		protected override void task_loop()
		{
			//launch thread to handle the enqueued tasks
			if ((!_mhTask.IsActive()) && !_sharedData.OperationQueueEmpty())
				_mhTask.Start();
		}


		/// <summary>
		/// Returns 0 before connecting; the result shows up later in is_connected_rem_server.
		/// </summary>
		public int connect_rem_server(string ipaddr, int port)
		{
			_sharedData.IPAddr = ipaddr;
			_sharedData.Port = port;

			_sharedData.AddOperation(OPERATIONS.ConnectRemServer);
			
			return 0;
		}

		/// <summary>
		/// Queues ConnectMassSpec when either the address or the port equals what
		/// connect_rem_server stored; otherwise it only logs.
		/// </summary>
		public int connect_mass_spec(string ipaddr, int port)
		{

			//it means "connect to MassHunter"

			if ((ipaddr == _sharedData.IPAddr) 
				|| (port == _sharedData.Port)) {
				_sharedData.AddOperation(OPERATIONS.ConnectMassSpec);
			} else {
				log_msg("MassHunterS rejecting connection from: " + ipaddr + 
					", does not match current IPAddr:" + _sharedData.IPAddr);
			}


			return 0;
		}

		public int disconnect()
		{

			_sharedData.AddOperation(OPERATIONS.Disconnect);
		
			return 0;
		}

		/// <summary>
		/// True while a worker thread is alive, regardless of how many operations are queued.
		/// </summary>
		private bool IsBusy()
		{
			//determines if there is a high level task currently executing
			return _mhTask.IsActive();
		}	

		public int is_connected_rem_server(out int success)
		{
			success = 0;
			if (_sharedData.ConnectedRemServer)
				success = 1;

			return 0;
		}

		public int is_connected_mass_spec(out int success)
		{
			success = 0;
			if (_sharedData.ConnectedMS)
				success = 1;

			return 0;
		}


		/// <summary>
		/// Queues AddSampleToWorkList (through set_sample) ahead of Equilibrate, so the worklist
		/// holds the equilibration method before it runs. Data goes to
		/// DataDirectory/equilibrate/equilibrate.d.
		/// </summary>
		public int equilibrate()
		{
			//we need to add equilibrate method to the worklist
			//and then run
			set_sample("equilibrate", "equilibrate", _sharedData.EquilibrateMethod);
			_sharedData.AddOperation(OPERATIONS.Equilibrate);
			return 0;   
		}

		public int max_equilibrate_time(out int sec)
		{
			// Math.Round uses banker's rounding: 90.6 becomes 91 and 2.5 becomes 2.
			sec = (int)Math.Round(_sharedData.EquilibrateTimeout);
			return (0);
		}

		/// <summary>
		/// The delay comes from the STARTACQ_TIMEOUT config value, not from the instrument.
		/// </summary>
		public int start_acq(out double delay)
		{
			delay = _sharedData.StartAcqTimeout;

			_sharedData.AddOperation(OPERATIONS.RunWorkList);


			return (0);
		}

		public int stop_acq()
		{

			_sharedData.AddOperation(OPERATIONS.StopWorkList);

			
			return(0);
		}

		public int get_instrument_name(out string name)
		{
			name = _sharedData.InstrumentName;
			return (0);
		}


		public int get_acq_status(out int status)
		{

			status = (int)_sharedData.AcquisitionStatus;

			return (0);

		}

		public int standby(){
			_sharedData.AddOperation(OPERATIONS.Standby);
			
			return 0;
		}

		/// <summary>
		/// Builds the paths with "/". For example, MethodDirectory "D:/methods" and method "m1.m"
		/// give "D:/methods/m1.m", and batch_id "b7" gives "D:/data/b7" when DataDirectory is
		/// "D:/data". The worker reads Sample when the queued operation runs, not at the time of
		/// this call.
		/// </summary>
		public int set_sample(string batch_id, string seq_name,
		                      string method)
		{

			SharedData.WorkListSample sample_data = new SharedData.WorkListSample();
			
			sample_data.Name = seq_name;
			sample_data.Pos = "A1";


			sample_data.Method = _sharedData.MethodDirectory + "/" + method;


			sample_data.Data_path = _sharedData.DataDirectory + 
				"/" + batch_id;

			sample_data.Comment = "RapidFireSample";

			_sharedData.Sample = sample_data;
					
			_sharedData.AddOperation(OPERATIONS.AddSampleToWorkList);


			return (0);
		}


		public int RunWorkList()
		{
			_sharedData.AddOperation(OPERATIONS.RunWorkList);
			return (0);
		}
		public int StopWorkList()
		{
			_sharedData.AddOperation(OPERATIONS.StopWorkList);
			return (0);
		}
		
		/// <summary>
		/// Runs synchronously on the caller's thread; the call reaches the worklist manager
		/// directly instead of going through the queue.
		/// </summary>
		public int GetWorkListStatus(out int val)
		{
			bool isRunning = _mhTask.GetWorkListStatus();
			val = isRunning ? 1 : 0;
			return (0);
		}

		public int MassHunterBusy(out int val)
		{
			log_msg("MassHunter Busy called");
			val = IsBusy() ? 1 : 0;

			return (0);
		}

		/// <summary>
		/// Reading resets LastError to 0, so a second call returns 0 unless a new error occurred in
		/// between.
		/// </summary>
		public int GetLastError(out int ecode)
		{
			log_msg("GetLastError", 0);
			ecode = _sharedData.LastError;
			_sharedData.LastError = 0;
			return (0);
		}

		public int GetErrorMsg(int ecode, out string msg)
		{
			log_msg("GetErrorMsg", 0);
			msg = _sharedData.GetErrorMsg(ecode);
			return (0);
		}

		/// <summary>
		/// Forwards to the remote log only when msg_level is at or below _log_level and RapidFire
		/// is set, always with level 0; the base logger receives every message.
		/// </summary>
		public override int log_msg(string str, int msg_level)
		{
			// relay log_msg to IRLog Server
			if (msg_level <= (int)_log_level) {
				if(_sharedData.RapidFire != null)
					_sharedData.RapidFire.log_msg("RFMassHunterS:" + str, 0);
			}

			return base.log_msg(str, msg_level);
		}

	}



}
