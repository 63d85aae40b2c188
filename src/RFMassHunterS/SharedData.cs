/*
 * Holds the settings and status that RFMassHunterS and the task threads share, together with a
 * queue of pending operations and a table of error messages by code. Each of the two collections
 * is guarded by a lock on itself, while the plain properties are read and written without locking.
 */
using System;
using System.Collections.Generic;
using Biocius.BTIF;

namespace RFMassHunterS
{
	/// <summary>
	/// State shared by RFMassHunterS, which queues the operations, and the MassHunterTaskThread
	/// workers that run them.
	/// </summary>
	public class SharedData
	{
		public class WorkListSample
		{
			public string Name;
			public string Pos;
			public string Method;
			public string Data_path;
			public string Comment;
		}

		/// <summary>
		/// First in, first out, so operations are popped in the order they were added.
		/// </summary>
		private Queue<RFMassHunterS.OPERATIONS> _operations = new Queue<RFMassHunterS.OPERATIONS>();
		private Dictionary<int, string> _errorMsgs = new Dictionary<int, string>();

		public string IPAddr { get; set; }
		public int Port { get; set; }
		public RapidFireIF RapidFire { get; set; }
		public bool ConnectedRemServer { get; set; }
		public bool ConnectedMS { get; set; }
		public WorkListSample Sample { get; set; }
		public string DataDirectory { get; set; }
		public string MethodDirectory { get; set; }
		public string EquilibrateMethod { get; set; }
		public double EquilibrateTimeout { get; set; }
		public double StartAcqTimeout { get; set; }
		public bool TraceMassHunterError { get; set; }
		public IMassSpec_ENUMS.ACQSTATUS AcquisitionStatus { get; set; }
		public string InstrumentName { get; set; }
		public int LastError { get; set; }

		public void AddOperation(RFMassHunterS.OPERATIONS op)
		{
			lock (_operations) {
				_operations.Enqueue(op);
			}
		}

		/// <summary>
		/// Queue.Dequeue throws InvalidOperationException when the queue is empty, so call
		/// OperationQueueEmpty first.
		/// </summary>
		public RFMassHunterS.OPERATIONS PopOperation()
		{
			lock (_operations) {
				return _operations.Dequeue();
			}
		}

		public bool OperationQueueEmpty()
		{
			lock (_operations) {
				return (_operations.Count == 0);
			}
		}

		/// <summary>
		/// A second message for the same code replaces the first, since indexer assignment does not
		/// throw on an existing key as Add would.
		/// </summary>
		public void AddErrorMsg(int code, string msg)
		{
			lock (_errorMsgs) {
				_errorMsgs[code] = msg;
			}
		}

		/// <summary>
		/// An unknown code gives an empty string, never null and never an exception.
		/// </summary>
		public string GetErrorMsg(int code)
		{
			string msg;
			lock (_errorMsgs) {
				if (!_errorMsgs.TryGetValue(code, out msg))
					msg = "";
			}
			return msg;
		}
	}
}
