/*
 * Connects the task thread to the acquisition program. A launcher object yields the acquisition
 * and worklist engines. Once CheckEngines accepts them, their host objects give the worklist
 * control and data managers and the instrument manager. This class's handlers are then subscribed
 * to the control manager's run notification and events. The instrument name and the connected flag
 * are written to _sharedData, and any failure is logged and leaves that flag false.
 */
using System;
using AGTPICLAUNCHERLib;
using AGTPICWORKLISTLib;
using AGTINSTMANAGERLib;
using Biocius.BTIF;

namespace RFMassHunterS
{
	/// <summary>
	/// The connection to the MassHunter acquisition program: its engines, worklist managers and
	/// instrument manager, and the subscription of this class's handlers to their events.
	/// </summary>
	partial class MassHunterTaskThread
	{
		/// <summary>
		/// Never throws. Any exception, including the one raised for a failed engine check, is
		/// caught below and turned into a false result with ConnectedMS false.
		/// </summary>
		private bool ConnectToMassHunter()
		{
			try {
				_picLauncher = new PicLauncherClass();
				_acqEng = _picLauncher.GetEngine("AcqEng");
				_wklsEng = _picLauncher.GetEngine("WkLstEng");

				// The host objects come from these engines, so a failed check stops before any of
				// them is fetched or any handler is subscribed.
				if (!CheckEngines()) {
					throw new Exception("MassHunter engines are not started");
				}

				_wcm = (AgtPicWklControlManager)_wklsEng.GetHostObject("AgtPicWklControlManager");
				_wdm = (AgtPicWklDataManager)_wklsEng.GetHostObject("AgtPicWklDataManager");
				_inst = (ChemInstrumentManager)_acqEng.GetHostObject("ChemInstrumentManager");

				_wcm.AddRunNotification(NotifyChangedMS);
				_wcm.OnRunStart += OnRunStart;
				_wcm.OnJobRunStart += OnJobRunStart;
				_wcm.OnJobRunStartWithData += OnJobRunStartWithData;
				_wcm.OnAcquisitionSampleRunStart += OnAcquisitionSampleRunStart;
				_wcm.OnAcquisitionSampleRunStartWithData += OnAcquisitionSampleRunStartWithData;
				_wcm.OnAcquisitionSampleRunEnd += OnAcquisitionSampleRunEnd;
				_wcm.OnDAJobRunStart += OnDAJobRunStart;
				_wcm.OnDAJobRunStartWithData += OnDAJobRunStartWithData;
				_wcm.OnDAJobRunEnd += OnDAJobRunEnd;
				_wcm.OnExecutionComplete += ExecutionCompleteHandler;

				_sharedData.InstrumentName = _inst.InstrumentName;
				_sharedData.ConnectedMS = true;

			} catch (Exception ex) {
				log("ConnectToMassHunter Error : " + ex.Message, IComponent_ENUMS.LOG_LEVEL.ERROR);
				_sharedData.ConnectedMS = false;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Does nothing while _wdm is null, so it can be called before the data manager has been
		/// fetched.
		/// </summary>
		private void NewWorkList()
		{
			if (_wdm != null)
				_wdm.NewWorklist();
		}
	}
}
