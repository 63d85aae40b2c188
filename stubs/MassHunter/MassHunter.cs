// Stand-in for the MassHunter acquisition software and its COM interop libraries: each
// PicLauncherClass is one running acquisition program with one simulated instrument, whose
// worklist runs write a .d data folder for each sample.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AGTPICENGINELib;
using AGTPICWORKLISTLib;
using AGTINSTMANAGERLib;
using INSTIFACETYPELIBLib;

namespace AGTPICLAUNCHERLib
{
	public class PicLauncherClass
	{
		private Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
		private Dictionary<string, AgtPicEng> _engines = new Dictionary<string, AgtPicEng>();

		public PicLauncherClass()
		{
			AgtPicWklControlManager wcm = new AgtPicWklControlManager();
			_hostObjects["AgtPicWklControlManager"] = wcm;
			_hostObjects["AgtPicWklDataManager"] = new AgtPicWklDataManager();
			_hostObjects["ChemInstrumentManager"] = new ChemInstrumentManager(wcm);
		}

		/// <summary>
		/// Starts the engine of that name, once, and returns it.
		/// </summary>
		public AgtPicEng GetEngine(string name)
		{
			if (!_engines.ContainsKey(name))
				_engines[name] = new AgtPicEng(_hostObjects);
			return _engines[name];
		}

		public Array GetEngineStates()
		{
			return Enumerable.Repeat("ENG_STARTED", _engines.Count).ToArray();
		}
	}
}

namespace AGTPICENGINELib
{
	public class AgtPicEng
	{
		private Dictionary<string, object> _hostObjects;

		public AgtPicEng(Dictionary<string, object> hostObjects)
		{
			_hostObjects = hostObjects;
		}

		public object GetHostObject(string name)
		{
			return _hostObjects[name];
		}
	}
}

namespace AGTPICWORKLISTLib
{
	public enum EnumWklRunResultState { wrss_Success = 0, wrss_Failure, wrss_UserCancel, wrss_IterationModeStopped, wrss_Freezed }

	public enum EnumJobType { Acquisition, DataAnalysis }

	public struct SWkl_SampleInfo
	{
		public string m_bstrAcqMethod;
		public string m_bstrDataFileName;
		public string m_bstrSamplePosition;
		public string m_bstrSampleName;
		public string m_bstrDescription;
		public double m_dEquilibrationTime;
	}

	public delegate void RunNotification(int dwCookie, string location, string format, ref object value);

	public class AgtPicWklDataManager
	{
		internal SortedDictionary<int, SWkl_SampleInfo> Samples = new SortedDictionary<int, SWkl_SampleInfo>();

		public void NewWorklist()
		{
			Samples = new SortedDictionary<int, SWkl_SampleInfo>();
		}

		public void set_Sample(int set, int index, ref SWkl_SampleInfo info)
		{
			Samples[index] = info;
		}
	}

	public class AgtPicWklControlManager
	{
		public event Action<object> OnRunStart;
		public event Action<object, int, EnumJobType> OnJobRunStart;
		public event Action<object, object> OnJobRunStartWithData;
		public event Action<object, int> OnAcquisitionSampleRunStart;
		public event Action<object, object> OnAcquisitionSampleRunStartWithData;
		public event Action<object, int> OnAcquisitionSampleRunEnd;
		public event Action<object, int, EnumJobType> OnDAJobRunStart;
		public event Action<object, object> OnDAJobRunStartWithData;
		public event Action<object, int, EnumJobType> OnDAJobRunEnd;
		public event Action<EnumWklRunResultState, object, string> OnExecutionComplete;

		private List<RunNotification> _notifications = new List<RunNotification>();
		private ManualResetEvent _abort = new ManualResetEvent(false);
		private volatile AgtPicWklDataManager _running;
		private int _batch;

		/// <summary>
		/// callback is called with location "RunState" and the instrument's new ACQ_ResourceState
		/// at each change; returns its cookie.
		/// </summary>
		public int AddRunNotification(RunNotification callback)
		{
			_notifications.Add(callback);
			return _notifications.Count;
		}

		public bool IsRunning()
		{
			return (_running != null);
		}

		public bool IsThisWorklistRunning(AgtPicWklDataManager wdm)
		{
			return (_running != null && _running == wdm);
		}

		public void RunWorklist(AgtPicWklDataManager wdm)
		{
			List<SWkl_SampleInfo> samples = wdm.Samples.Values.ToList();
			_abort.Reset();
			_running = wdm;
			Thread thread = new Thread(() => Run(++_batch, samples));
			thread.IsBackground = true;
			thread.Start();
		}

		public void AbortExecution()
		{
			_abort.Set();
		}

		private void Run(object batch, List<SWkl_SampleInfo> samples)
		{
			EnumWklRunResultState result = EnumWklRunResultState.wrss_Success;
			string msg = "";

			for (int id = 0; id < samples.Count && result == EnumWklRunResultState.wrss_Success; id++) {
				SWkl_SampleInfo sample = samples[id];
				Fire(OnRunStart, batch);
				Fire(OnJobRunStart, batch, id, EnumJobType.Acquisition);
				Fire(OnJobRunStartWithData, batch, sample);
				Notify(ACQ_ResourceState.ACQ_RS_PreAcquisition);
				Fire(OnAcquisitionSampleRunStart, batch, id);
				Fire(OnAcquisitionSampleRunStartWithData, batch, sample);

				if (!Directory.Exists(sample.m_bstrAcqMethod) && !File.Exists(sample.m_bstrAcqMethod)) {
					Notify(ACQ_ResourceState.ACQ_RS_Error);
					result = EnumWklRunResultState.wrss_Failure;
					msg = "method not found: " + sample.m_bstrAcqMethod;
					break;
				}

				Notify(ACQ_ResourceState.ACQ_RS_Acquiring);
				if (_abort.WaitOne(2000)) {
					result = EnumWklRunResultState.wrss_UserCancel;
					break;
				}
				Directory.CreateDirectory(sample.m_bstrDataFileName);
				File.WriteAllLines(Path.Combine(sample.m_bstrDataFileName, "sample.txt"), new string[] {
					"Name " + sample.m_bstrSampleName, "Position " + sample.m_bstrSamplePosition,
					"Method " + sample.m_bstrAcqMethod, "Description " + sample.m_bstrDescription });
				Fire(OnAcquisitionSampleRunEnd, batch, id);

				Notify(ACQ_ResourceState.ACQ_RS_DataAnalysisMethodRunning);
				Fire(OnDAJobRunStart, batch, id, EnumJobType.DataAnalysis);
				Fire(OnDAJobRunStartWithData, batch, sample);
				Fire(OnDAJobRunEnd, batch, id, EnumJobType.DataAnalysis);
			}

			if (result != EnumWklRunResultState.wrss_Failure)
				Notify(ACQ_ResourceState.ACQ_RS_Ready);
			_running = null;
			Fire(OnExecutionComplete, result, 0, msg);
		}

		internal void Notify(ACQ_ResourceState state)
		{
			for (int i = 0; i < _notifications.Count; i++)
				Fire(_notifications[i], i + 1, "RunState", "", state);
		}

		/// <summary>
		/// Calls the subscribers; an exception thrown by one is dropped, as a COM server would.
		/// </summary>
		private static void Fire(Delegate subscribers, params object[] args)
		{
			try {
				if (subscribers != null)
					subscribers.DynamicInvoke(args);
			} catch (Exception) {
			}
		}
	}
}

namespace INSTIFACETYPELIBLib
{
	public enum ACQ_ResourceState { ACQ_RS_Initializing, ACQ_RS_ReadyNotInitialized, ACQ_RS_Ready,
		ACQ_RS_PreAcquisition, ACQ_RS_Acquiring, ACQ_RS_DataAnalysisMethodRunning, ACQ_RS_Standby,
		ACQ_RS_Error, ACQ_RS_FatalError }

	public enum ACQ_OpCodes { PI_Standby }

	public interface IChemInstrumentComponent
	{
		void DoOperation(string name, ACQ_OpCodes opCode, ref object query, ref object properties,
			ref object result, ref object info);
	}
}

namespace AGTINSTMANAGERLib
{
	public class ChemInstrumentManager : IChemInstrumentComponent
	{
		private AgtPicWklControlManager _wcm;

		public string InstrumentName = "Simulated TOF";

		public ChemInstrumentManager(AgtPicWklControlManager wcm)
		{
			_wcm = wcm;
		}

		public void DoOperation(string name, ACQ_OpCodes opCode, ref object query, ref object properties,
			ref object result, ref object info)
		{
			if (opCode == ACQ_OpCodes.PI_Standby)
				_wcm.Notify(ACQ_ResourceState.ACQ_RS_Standby);
		}
	}
}
