/*
 * Runs one queued operation per worker thread: Start creates a thread whose ThreadMain pops a
 * single OPERATIONS value from SharedData and dispatches it to the matching ...Op method. All
 * state the request side and the worker share lives in _sharedData: connection flags, the current
 * Sample, AcquisitionStatus and the error list. The worklist fields (_wcm, _wdm, _inst) are used
 * by the worker ops and by the run callbacks. The remote connection should come first, because log
 * forwards nothing until ConnectedRemServer is true and most failure paths report through
 * _sharedData.RapidFire.stop_batch_run. NotifyChangedMS and ExecutionCompleteHandler turn
 * instrument run states and worklist results into AcquisitionStatus values and error entries.
 */
using System;
using System.Linq;
using System.Threading;
using AGTPICLAUNCHERLib;
using AGTPICENGINELib;
using AGTPICWORKLISTLib;
using System.Diagnostics;
using Biocius.BTIF;
using INSTIFACETYPELIBLib;
using AGTINSTMANAGERLib;
using Biocius.RemoteInterfaceFactory;
using System.IO;

namespace RFMassHunterS
{
	partial class MassHunterTaskThread
	{

		/// <summary>
		/// Same SharedData instance the component fills from its public calls; it is the only
		/// channel between the request side and this thread.
		/// </summary>
		private SharedData _sharedData;
		/// <summary>
		/// Log channel used by log; it is initialized in the constructor so logging works from the
		/// first operation.
		/// </summary>
		private MassSpecIF _server;
		/// <summary>
		/// Passed as the sample index to _wdm.set_Sample in AddSampleToWorkListOp.
		/// </summary>
		private int nSampleID;

		// variables for thread execution
		private Thread _thread;

		// variables to handle MassHunter interactions
		// including queue of tasks to be performed
		private PicLauncherClass _picLauncher;
		/// <summary>
		/// The _picLauncher, _acqEng, _wklsEng, _wcm, _wdm and _inst fields are assigned only by
		/// ConnectToMassHunter; each Op that touches them checks for null or relies on a catch.
		/// </summary>
		private AgtPicEng _acqEng;
		private AgtPicEng _wklsEng;
		/// <summary>
		/// Starts, aborts and reports the running state of the worklist held in _wdm.
		/// </summary>
		private AgtPicWklControlManager _wcm;
		/// <summary>
		/// Worklist data that set_Sample writes into and RunWorklist and IsThisWorklistRunning
		/// receive.
		/// </summary>
		private AgtPicWklDataManager _wdm;

		/// <summary>
		/// Only StandbyOp uses this, through a cast to IChemInstrumentComponent.
		/// </summary>
		private ChemInstrumentManager _inst;
		/// <summary>
		/// Reused for each sample: AddSampleToWorkListOp overwrites all of its fields and then
		/// passes it by ref to set_Sample.
		/// </summary>
		private SWkl_SampleInfo sampleInfo;

		/// <summary>
		/// Created lazily by ConnectToRapidFire and set to null on connect failure and by
		/// DisconnectOp, so the next connect builds a factory with the current address.
		/// </summary>
		private RemoteInterfaceFactory _rfClient;
		public RemoteInterfaceFactory RFClient
		{
			get {return _rfClient;}
			set {_rfClient = value;}
		}

		public MassHunterTaskThread(SharedData shared)
		{
			_sharedData = shared;
			_server = new MassSpecIF();
			_server.initialize("RFMassHunterS");
		}


		/// <summary>
		/// Starts at 1 and is incremented once for each sample that passes the path checks and
		/// directory creation.
		/// </summary>
		private int count = 1;


		/// <summary>
		/// Creates a new Thread on every call; task_loop calls this only when IsActive is false, so
		/// one worker runs at a time.
		/// </summary>
		public void Start()
		{
			_thread = new Thread(ThreadMain);
			_thread.Start();
		}

		/// <summary>
		/// False before the first Start and again once ThreadMain has returned.
		/// </summary>
		public bool IsActive()
		{
			bool active=false;
			if (_thread != null)
				active = _thread.IsAlive;

			return (active);
		}
		
		/// <summary>
		/// Handles exactly one operation and then ends; any further queued operations wait for the
		/// next task_loop pass. Exceptions from any op are caught here, so a failing op ends the
		/// thread normally.
		/// </summary>
		private void ThreadMain()
		{
			// this function runs in a thread

			if (_sharedData.OperationQueueEmpty()) {
				return;
			}

			try {

				RFMassHunterS.OPERATIONS op = _sharedData.PopOperation();
				log("Run " + op.ToString(), IComponent_ENUMS.LOG_LEVEL.INFO);
				
				switch (op) {
					case (RFMassHunterS.OPERATIONS.ConnectRemServer):
						ConnectRemServerOp();
						break;
					case (RFMassHunterS.OPERATIONS.ConnectMassSpec):
						ConnectMassSpecOp();
						break;
					case (RFMassHunterS.OPERATIONS.AddSampleToWorkList):
						AddSampleToWorkListOp();
						break;
					case (RFMassHunterS.OPERATIONS.RunWorkList):
						RunWorkListOp();
						break;
					case (RFMassHunterS.OPERATIONS.StopWorkList):
						StopWorkListOp();
						break;
					case (RFMassHunterS.OPERATIONS.Equilibrate):
						EquilibrateOp();
						break;
					case (RFMassHunterS.OPERATIONS.Standby):
						StandbyOp();
						break;
					case (RFMassHunterS.OPERATIONS.Disconnect):
						DisconnectOp();
						break;
					// Reached by NOOP, which has no handler.
					default:
						log("Operation " + op + " was not handled", IComponent_ENUMS.LOG_LEVEL.ERROR);
						break;
				}


			} catch(Exception ex) {

				log("thread_main : Error ocurred : " + ex.Message, IComponent_ENUMS.LOG_LEVEL.ERROR);
			}

		}

		
	
		/// <summary>
		/// Uses the address and port stored by connect_rem_server before it queued this operation.
		/// </summary>
		private void ConnectRemServerOp()
		{

			string ipaddr=_sharedData.IPAddr;
			int port = _sharedData.Port;

			if (ConnectToRapidFire(ipaddr, port)) {
				log("ConnectRemServerOp success", IComponent_ENUMS.LOG_LEVEL.INFO);
			} else {
				log("ConnectRemServerOp Failed" , IComponent_ENUMS.LOG_LEVEL.ERROR);
			}
		}

		private void ConnectMassSpecOp()
		{
			if (ConnectToMassHunter()) {
				log("ConnectMassSpecOp success", IComponent_ENUMS.LOG_LEVEL.INFO);
			} else {
				log("ConnectMassSpecOp Failed", IComponent_ENUMS.LOG_LEVEL.ERROR);
			}
		}

		/// <summary>
		/// Walks the array between GetLowerBound and GetUpperBound instead of assuming it starts at
		/// 0. It stops at the first state other than "ENG_STARTED", and it returns true for an
		/// empty array because the loop never runs.
		/// </summary>
		private bool CheckEngines()
		{
			//returns true iff all engines are "ENG_STARTED"
			//otherwise false

			bool startedEngines = true;

			System.Array states = null;
			
			states = _picLauncher.GetEngineStates();

			int start=states.GetLowerBound(0);
			int end = states.GetUpperBound(0);

			for (int i=start; i <= end; i++) {
				string val = states.GetValue(i).ToString();

				if (val != "ENG_STARTED") {
					startedEngines = false;
					break;
				} else {
					log("engine state " + i.ToString() 
						+ " = "
						+ states.GetValue(i).ToString(), 
						IComponent_ENUMS.LOG_LEVEL.DEBUG);
				}
				
			}
	
			return startedEngines;

		}


		/// <summary>
		/// Reuses an existing RFClient, so ipaddr and port only matter when RFClient is null. Any
		/// failure resets RapidFire, RFClient and ConnectedRemServer, so a retry starts fresh.
		/// </summary>
		private bool ConnectToRapidFire(string ipaddr, int port)
		{
		//function connects MassHunter to Remote RapidFire


			bool connected = false;

			log("Connect : try to create RemoteObject Factory RapidFireClient at " + 
				ipaddr + ":" + port.ToString(), IComponent_ENUMS.LOG_LEVEL.ERROR) ;

			if (RFClient == null) {
				RFClient = new Biocius.RemoteInterfaceFactory.
						RemoteInterfaceFactory(ipaddr, port.ToString());
			}

			try {
				
				// make sure RemoteInterfaceFactory client exists
				if (RFClient == null) {
					throw new Exception ("Failed to create RapidFireClient remote object factory");
			    }
				
				// we need to use the remote rapidfire interface to
				// create a rapidfire object in a remote server
				// that can callback producer events

				_sharedData.RapidFire = RFClient.CreateRemoteInterface<RapidFireIF>(typeof(RapidFireIF));

				if (_sharedData.RapidFire == null) {
					throw new Exception ("Failed to create interface to RapidFire control system");
				}

				if (!_sharedData.RapidFire.initialize("RapidFire")) {
					throw new Exception ("Failed to initialize interface to RapidFire control system");
				}

				connected = true;
				// From this point log starts forwarding messages, since it checks this flag.
				_sharedData.ConnectedRemServer = true;
				log("Connection established between RapidFire Instrument and MassHunter Computer", 
					IComponent_ENUMS.LOG_LEVEL.ERROR);

			} catch (Exception ex) {
				string msg = "Connect Error: "  + ex.Message;
				log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
				_sharedData.RapidFire = null;
				RFClient = null;
				_sharedData.ConnectedRemServer = false;
			}

			return connected;

		}

		/// <summary>
		/// Equilibration is detected by matching the file name of Sample.Method against
		/// EquilibrateMethod. For example, equilibrate() sets Method to MethodDirectory + "/" +
		/// EquilibrateMethod, so GetFileName gives EquilibrateMethod and Acquiring maps to
		/// EQUILIBRATED rather than STARTED. States without an assignment leave AcquisitionStatus
		/// unchanged.
		/// </summary>
		private void NotifyMassSpec(ACQ_ResourceState val)
		{

			bool isEquilibrate = false;

			if (Path.GetFileName(_sharedData.Sample.Method) == 
				_sharedData.EquilibrateMethod) {
				isEquilibrate = true;
			}

			switch (val) {
		
				case(ACQ_ResourceState.ACQ_RS_Acquiring):
					if(isEquilibrate) {
						_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATED;
					} else {
						_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.STARTED;
					}
					break;
				case(ACQ_ResourceState.ACQ_RS_PreAcquisition):
					if(isEquilibrate) {
						_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATED;
					}
					break;
				case(ACQ_ResourceState.ACQ_RS_DataAnalysisMethodRunning):
					break;
				case(ACQ_ResourceState.ACQ_RS_Ready):
					break;
				case(ACQ_ResourceState.ACQ_RS_ReadyNotInitialized):
					if(isEquilibrate) {
						_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATED;
					}
					break;
				case(ACQ_ResourceState.ACQ_RS_Standby):
					_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.READY;
					break;
				case(ACQ_ResourceState.ACQ_RS_FatalError):
					break;
				case(ACQ_ResourceState.ACQ_RS_Error):
					_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.ERROR;
					break;
				case(ACQ_ResourceState.ACQ_RS_Initializing):
					break;
				default:
					break;

			}

		}


		/// <summary>
		/// Only notifications whose location contains "runstate", in any case, are handled. For
		/// those, value is unboxed as ACQ_ResourceState and drives AcquisitionStatus.
		/// </summary>
		private void NotifyChangedMS(int dwCookie, string location, string format, ref object value)
		{
			// this is a callback defined in the
			// _wcm.AddRunNotification interface 
			//
			// this function gets called for all state events - so
			// it is helpful because we can see the current state of the MS 
			// in addition to the executing worklist
			if (location.ToLower().Contains("runstate")) {

				ACQ_ResourceState nowVal = (ACQ_ResourceState)value;

				NotifyMassSpec(nowVal);

				string msg = CurrentMethodName();
				msg = msg + " loc = " 
					+ location 
					+ " value = " 
					+ value.ToString();

				log(msg, IComponent_ENUMS.LOG_LEVEL.INFO);
			}
		}

		/// <summary>
		/// These run-event handlers only log their own name through CurrentMethodName.
		/// </summary>
		private void OnJobRunStartWithData(object lWklBatchID, object varSWklCurrentJobData)
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
		}

		private void OnJobRunStart(object lWklBatchID, int lJobID, EnumJobType EnumJobType)
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
		}


		private void OnDAJobRunStartWithData(object lWklBatchID, object varSWklCurrentJobData)
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
		}

		private void OnDAJobRunStart(object lWklBatchID, int lJobID, EnumJobType EnumJobType) 
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
		}

		private void OnDAJobRunEnd(object lWklBatchID, int lJobID, EnumJobType EnumJobType)
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
		}

		private void OnAcquisitionSampleRunStartWithData(object lWklBatchID, object varSWklSampleData)
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
			
		}

		private void OnRunStart(object lWklBatchID)
		{
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.DEBUG);
		}

		/// <summary>
		/// Only wrss_Failure has any effect. It stores the numeric value of wrss_Failure as
		/// LastError with errMsg, then asks the remote side to stop the batch; any exception,
		/// including from stop_batch_run, is caught and logged here.
		/// </summary>
		private void ExecutionCompleteHandler(EnumWklRunResultState enumRunState, 
			                                     object hrResultVal, string errMsg)
		{
			try {
				log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.INFO);

				log("Worklist execution result : " + enumRunState.ToString(), 
					IComponent_ENUMS.LOG_LEVEL.INFO);

				switch (enumRunState) {
					case (EnumWklRunResultState.wrss_Failure):
						NewError((int)EnumWklRunResultState.wrss_Failure, errMsg);
						log("Error : " + errMsg, IComponent_ENUMS.LOG_LEVEL.ERROR);
						_sharedData.RapidFire.stop_batch_run(1, errMsg);
						break;
					case (EnumWklRunResultState.wrss_Success):
						break;
					case (EnumWklRunResultState.wrss_UserCancel):
						break;
					case (EnumWklRunResultState.wrss_IterationModeStopped):
						break;
					case (EnumWklRunResultState.wrss_Freezed):
						break;

				} 
			} catch(Exception ex) {

				log(" ERROR: " + ex.Message, IComponent_ENUMS.LOG_LEVEL.ERROR);
			}

		}

		private void OnAcquisitionSampleRunEnd(object lWklBatchID, int lSampleID) {
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.INFO);
			
		}
		
		private void OnAcquisitionSampleRunStart(object lWklBatchID, int lSampleID) {
			log(CurrentMethodName(), IComponent_ENUMS.LOG_LEVEL.INFO);
		}

		/// <summary>
		/// Checks all three paths before touching the disk. For example, with DataDirectory
		/// "D:/data", data_path "D:/data/b1" and seq_name "../../x", the .d path resolves to
		/// "D:\x.d", which is outside the root, so the batch is stopped and error -2 is recorded.
		/// </summary>
		private void AddSampleToWorkListOp() {
			
			string seq_name = _sharedData.Sample.Name;
			string pos = _sharedData.Sample.Pos;
			string method = _sharedData.Sample.Method;
			string data_path = _sharedData.Sample.Data_path;
			string comment = _sharedData.Sample.Comment;


			log("Data path : " + data_path, IComponent_ENUMS.LOG_LEVEL.DEBUG);

			if (!IsInsideDirectory(_sharedData.DataDirectory, data_path)
				|| !IsInsideDirectory(_sharedData.DataDirectory, data_path + "/" + seq_name + ".d")
				|| !IsInsideDirectory(_sharedData.MethodDirectory, method)) {
				string msg = CurrentMethodName() + " Error : sample path is outside the configured directories";
				log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
				_sharedData.RapidFire.stop_batch_run(1, msg);
				_sharedData.AddErrorMsg(-2, msg);
				return;
			}
							
			try {
				if (!Directory.Exists(data_path)) {
					Directory.CreateDirectory(data_path);
				}
			} catch {
				string msg = CurrentMethodName() + " Error : failed to create data directory";
				log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
				_sharedData.RapidFire.stop_batch_run(1, msg);
				_sharedData.AddErrorMsg(-2, msg);
				return;
			}

			// ".d" is appended only after the directory exists, so only the batch folder is
			// created here, not the .d folder itself.
			data_path = data_path + "/" + seq_name + ".d";
			
			count += 1;

			log("AddSampleToWorkList", IComponent_ENUMS.LOG_LEVEL.DEBUG);


			NewWorkList();


			// With _wdm null, nothing is written and no error is recorded.
			if (_wdm != null) {
				sampleInfo.m_bstrAcqMethod = method;
				sampleInfo.m_bstrDataFileName = data_path;
				sampleInfo.m_bstrSamplePosition = pos;
				sampleInfo.m_bstrSampleName = seq_name; 
				sampleInfo.m_bstrDescription = comment;
				// Equilibration time is fixed at 0 for every sample.
				sampleInfo.m_dEquilibrationTime = 0.0d;
				_wdm.set_Sample(0, nSampleID, ref sampleInfo);
			}
		}

		private void EquilibrateSim()
		{
			Thread.Sleep(30000);
			_sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.ERROR;
		}

		/// <summary>
		/// Runs the worklist the same way RunWorkListOp does; equilibrate() has already queued the
		/// AddSampleToWorkList that loads the equilibration method.
		/// </summary>
		private void EquilibrateOp()
		{
			log("Equilibrate Operation started ...", IComponent_ENUMS.LOG_LEVEL.ERROR);

			RunWorkListOp();

		}

		/// <summary>
		/// Starts the worklist only when nothing is running. Every refusal or exception is reported
		/// to the remote side with stop_batch_run(1, msg).
		/// </summary>
		private void RunWorkListOp()
		{
			try {
				if (_wcm != null) {
					if (!_wcm.IsRunning()) {
							_wcm.RunWorklist(_wdm);
							log("run worklist Operation started...", IComponent_ENUMS.LOG_LEVEL.ERROR);
					} else {
						string msg = "Can't start worklist, system busy";
						_sharedData.RapidFire.stop_batch_run(1, msg);
						log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
					}
				} else {
					string msg = "_WCM is null, can't run worklist";
					log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
					_sharedData.RapidFire.stop_batch_run(1, msg);
				}
			
			} catch (Exception ex) {
				string msg = "failed to run worklist " + ex.Message;
				log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
				_sharedData.RapidFire.stop_batch_run(1, msg);
			}
		}

		private void StopWorkListOp()
		{
			
			try {

				// When no worklist is running, this only logs and does not abort.
				if (_wcm != null && _wcm.IsRunning()) {
						log(CurrentMethodName() + " stopping worklist", 
							IComponent_ENUMS.LOG_LEVEL.ERROR);
						_wcm.AbortExecution();
					} else {
						log(CurrentMethodName() + " worklist not running ", 
							IComponent_ENUMS.LOG_LEVEL.ERROR);
					}

				
			} catch (Exception ex) {
				string msg = "failed to stop worklist " + ex.Message;
				log(msg, IComponent_ENUMS.LOG_LEVEL.ERROR);
				_sharedData.RapidFire.stop_batch_run(1, msg);
			}

		}

		/// <summary>
		/// Sends PI_Standby with empty placeholder arguments. If _inst does not implement
		/// IChemInstrumentComponent, instComp is null, and the resulting exception is logged by
		/// ThreadMain.
		/// </summary>
		private void StandbyOp()
		{
			if (_inst != null) {
				IChemInstrumentComponent instComp = _inst as IChemInstrumentComponent;
				object query = new object();
				object properties = new object();
				object result = new object();
				object info = new object();
				instComp.DoOperation("", ACQ_OpCodes.PI_Standby, 
					ref query, ref properties, ref result, ref info);

			}


		}

		/// <summary>
		/// Clears ConnectedMS and drops _rfClient so the next ConnectRemServer builds a new
		/// factory. _sharedData.RapidFire and ConnectedRemServer stay as they are, so log
		/// forwarding continues.
		/// </summary>
		private void DisconnectOp()
		{

			//reset to initial state here
			log("executing disconnect", IComponent_ENUMS.LOG_LEVEL.ERROR);
			_sharedData.ConnectedMS = false;
			_rfClient = null;


		}


		/// <summary>
		/// Runs on the caller's thread, not the worker's. The first result is overwritten by
		/// _wcm.IsRunning(), so the return value reports whether any worklist is running; it is
		/// false if an exception occurs, such as when _wcm is null.
		/// </summary>
		public bool GetWorkListStatus()
		{

			bool isRunning = false;
			log("GetWorkListStatus", IComponent_ENUMS.LOG_LEVEL.ERROR);

			try {
				isRunning = _wcm.IsThisWorklistRunning(_wdm);
				log(" Is worklist running " + isRunning.ToString(), IComponent_ENUMS.LOG_LEVEL.INFO);
				isRunning = _wcm.IsRunning();
				log(" wcm.IsRunning() = " + isRunning.ToString(), IComponent_ENUMS.LOG_LEVEL.INFO);
			} catch (Exception ex) {
				log("GetWorkListStatus caught exception: " + ex.Message, IComponent_ENUMS.LOG_LEVEL.ERROR);
			}

			return isRunning;
		}



		/// <summary>
		/// Messages are dropped until ConnectedRemServer becomes true.
		/// </summary>
		private void log(string msg, IComponent_ENUMS.LOG_LEVEL msg_level)
		{
			//log to remotely configured log server -- in the configured format

			if (_server != null && _sharedData.ConnectedRemServer)
				_server.log_msg("Task: " + msg, (int)msg_level);
			
		}


		/// <summary>
		/// Frame 0 is this method and frame 1 its caller, so inside NotifyChangedMS this returns
		/// "NotifyChangedMS".
		/// </summary>
		private string CurrentMethodName()
		{

			var st = new StackTrace();
			var sf = st.GetFrame(1);

			return sf.GetMethod().Name;

		}

		/// <summary>
		/// The root always ends with a separator, so a sibling does not pass the prefix test: with
		/// baseDir "C:\data", "C:\database\x" fails but "C:\data\x" passes. The base directory
		/// itself passes through the equality check, comparison ignores case, and any GetFullPath
		/// exception, such as a null path, gives false.
		/// </summary>
		private static bool IsInsideDirectory(string baseDir, string path)
		{
			try {
				string root = Path.GetFullPath((baseDir ?? "") + Path.DirectorySeparatorChar);
				if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
					root += Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(path);
				if (!full.EndsWith(Path.DirectorySeparatorChar.ToString())
					&& string.Equals(full + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
					return true;
				return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// LastError keeps only the latest code, while the message is also added to the error list
		/// under that code.
		/// </summary>
		private void NewError(int errcode, string errmsg)
		{
			_sharedData.LastError = errcode;
			_sharedData.AddErrorMsg(errcode, errmsg) ;
		}
		/// <summary>
		/// Parses the text after the first "sequence" in the trimmed input. For example,
		/// "batch_sequence7" gives 7 and text without "sequence" gives -1; a tail that does not
		/// parse, such as "sequence7a", throws.
		/// </summary>
		private int GetSequence(string text)
		{
		
			int val = -1;

			string keystring = "sequence";
			text = text.Trim();
			int start_pos = text.IndexOf(keystring);

			if (start_pos == -1)
				return val;

			int num_pos = start_pos + keystring.Length;

			string num_str = text.Substring(num_pos, text.Length-num_pos);

			//"synchro-5_sequence4" <- ParseInt will blow up for this

			try {
				val = Int32.Parse(num_str);
			} catch {
				throw new Exception("setting sequence number failed");
			}

			return val;
		
		}

	}


}
