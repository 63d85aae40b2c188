/*
 * Runs the component end to end in one process. Each test writes a config with a free port into
 * its own temporary folder, starts the component through Component.main on a background thread,
 * and drives it through an IMassSpec proxy over TCP. A RecordingRapidFire served on another port
 * plays the robot system's side and records the calls the component makes back. Results are
 * checked through status calls and also on disk, where the simulated runs write a .d folder per
 * sample. Because the work happens on other threads, checks poll with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Biocius.BTIF;
using Biocius.RemoteInterfaceFactory;
using Xunit;
using Component = Biocius.Component.Component;
using MassHunterComponent = RFMassHunterS.RFMassHunterS;

namespace RFMassHunterS.Tests
{
	/// <summary>
	/// The RapidFire system's side: records each call the component makes.
	/// </summary>
	public class RecordingRapidFire : RapidFireIF
	{
		/// <summary>
		/// Concurrent because Remote.Serve answers each connection on its own background thread
		/// while the test thread reads the queue.
		/// </summary>
		public ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

		public bool initialize(string name) { Calls.Enqueue("initialize " + name); return true; }
		public int log_msg(string msg, int msg_level) { Calls.Enqueue("log_msg " + msg); return (0); }
		/// <summary>
		/// Only the message is recorded, not the code; StopBatchRuns counts these entries by their
		/// prefix.
		/// </summary>
		public int stop_batch_run(int code, string msg) { Calls.Enqueue("stop_batch_run " + msg); return (0); }
	}

	/// <summary>
	/// Each test starts its own component, as the robot's system does, in a folder of its own.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// xUnit makes a new JobTests for each test, so each test gets a fresh folder and recorder.
		/// </summary>
		private string _dir = Directory.CreateTempSubdirectory("rfms").FullName;
		private RecordingRapidFire _rapidFire = new RecordingRapidFire();
		private IMassSpec _ms;

		/// <summary>
		/// Binding port 0 lets the OS pick a free loopback port, which is read and released for the
		/// component to bind.
		/// </summary>
		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Polls up to 200 times, 50 ms apart (about 10 s), then asserts once more, so a condition
		/// that never holds fails the test instead of hanging.
		/// </summary>
		private static void WaitFor(Func<bool> done)
		{
			for (int i = 0; i < 200 && !done(); i++)
				Thread.Sleep(50);
			Assert.True(done());
		}

		/// <summary>
		/// Each call picks a new port, rewrites test.cfg and repoints _ms, so a second call
		/// addresses a fresh component. The method folders exist because a run fails a sample whose
		/// method path is neither a folder nor a file. leaveOut drops every config line starting
		/// with that text.
		/// </summary>
		private List<string> Args(string leaveOut = null)
		{
			int port = FreePort();
			Directory.CreateDirectory(Path.Combine(_dir, "methods", "m1.m"));
			Directory.CreateDirectory(Path.Combine(_dir, "methods", "equilibrate.m"));
			string[] cfg = {
				"PORT " + port, "BASE_DATA_DIR " + _dir + "/data", "METHOD_DIRECTORY " + _dir + "/methods",
				"EQUILIBRATE_METHOD equilibrate.m", "EQUILIBRATE_TIMEOUT 12.5", "STARTACQ_TIMEOUT 3" };
			File.WriteAllLines(Path.Combine(_dir, "test.cfg"), cfg.Where(line => leaveOut == null || !line.StartsWith(leaveOut)));
			_ms = new RemoteInterfaceFactory("127.0.0.1", port.ToString()).CreateRemoteInterface<IMassSpec>(typeof(IMassSpec));
			return new List<string> { "RFMassHunterS", Path.Combine(_dir, "test.log"), Path.Combine(_dir, "test.cfg") };
		}

		private void Start()
		{
			List<string> args = Args();
			// Component.main does not return while the component runs, hence the background
			// thread.
			Thread thread = new Thread(() => Component.main<MassHunterComponent>(args));
			thread.IsBackground = true;
			thread.Start();
			// Until the component's server is listening, calls throw, so readiness is a call that
			// returns 0.
			WaitFor(() => { try { return _ms.get_acq_status(out _) == 0; } catch (Exception) { return false; } });
		}

		private void Connect()
		{
			Start();
			// Port 0 lets Serve pick any free port, which it returns.
			int rapidFirePort = Remote.Serve(0, typeof(RapidFireIF), _rapidFire);
			_ms.connect_rem_server("127.0.0.1", rapidFirePort);
			_ms.connect_mass_spec("127.0.0.1", rapidFirePort);
			WaitFor(() => { _ms.is_connected_mass_spec(out int c); return c == 1; });
		}

		private int Status()
		{
			_ms.get_acq_status(out int status);
			return status;
		}

		private int WorkListStatus()
		{
			_ms.GetWorkListStatus(out int running);
			return running;
		}

		private string ErrorMsg(int code)
		{
			_ms.GetErrorMsg(code, out string msg);
			return msg;
		}

		private int StopBatchRuns() => _rapidFire.Calls.Count(call => call.StartsWith("stop_batch_run"));

		[Fact]
		public void Start_answers_on_its_port_and_a_missing_key_is_refused()
		{
			Start();
			_ms.max_equilibrate_time(out int sec);
			// EQUILIBRATE_TIMEOUT 12.5 in the config comes back as 12 whole seconds.
			Assert.Equal(12, sec);
			Assert.Equal((int)IMassSpec_ENUMS.ACQSTATUS.READY, Status());

			// Activator.CreateInstance wraps the constructor's exception in a
			// TargetInvocationException, so the missing key's name is in InnerException.
			Exception ex = Assert.ThrowsAny<Exception>(() => Component.main<MassHunterComponent>(Args("EQUILIBRATE_TIMEOUT")));
			Assert.Contains("EQUILIBRATE_TIMEOUT", ex.InnerException.Message);
		}

		[Fact]
		public void Connect_to_the_RapidFire_system()
		{
			Start();
			// Nothing listens on a port that FreePort has released, so this connection cannot
			// succeed and is_connected_rem_server stays 0.
			_ms.connect_rem_server("127.0.0.1", FreePort());
			_ms.connect_mass_spec("127.0.0.1", 0);
			WaitFor(() => { _ms.is_connected_mass_spec(out int ms); return ms == 1; });
			_ms.is_connected_rem_server(out int connected);
			Assert.Equal(0, connected);

			int rapidFirePort = Remote.Serve(0, typeof(RapidFireIF), _rapidFire);
			_ms.connect_rem_server("127.0.0.1", rapidFirePort);
			WaitFor(() => { _ms.is_connected_rem_server(out int c); return c == 1; });
			// Once connected, the component calls initialize with "RapidFire" and logs with the
			// "RFMassHunterS:" prefix.
			WaitFor(() => _rapidFire.Calls.Contains("initialize RapidFire")
				&& _rapidFire.Calls.Any(call => call.StartsWith("log_msg RFMassHunterS:")));
		}

		[Fact]
		public void Connect_to_the_acquisition_software_only_from_the_RapidFire_address()
		{
			Start();
			// Made before any remote server is connected; the assertion below expects it to have
			// been refused.
			_ms.connect_mass_spec("localhost", 1);
			int rapidFirePort = Remote.Serve(0, typeof(RapidFireIF), _rapidFire);
			_ms.connect_rem_server("127.0.0.1", rapidFirePort);
			WaitFor(() => { _ms.is_connected_rem_server(out int c); return c == 1; });
			_ms.is_connected_mass_spec(out int refused);
			Assert.Equal(0, refused);

			// Repeated after the server connection, it is accepted and the instrument name becomes
			// readable.
			_ms.connect_mass_spec("localhost", rapidFirePort);
			WaitFor(() => { _ms.is_connected_mass_spec(out int c); return c == 1; });
			_ms.get_instrument_name(out string name);
			Assert.False(string.IsNullOrEmpty(name));
		}

		[Fact]
		public void A_sample_is_acquired_into_its_data_file()
		{
			Connect();
			_ms.set_sample("b1", "s1", "m1.m");
			_ms.start_acq(out double delay);
			// The delay is STARTACQ_TIMEOUT, 3 in the config.
			Assert.Equal(3, delay);
			WaitFor(() => Status() == (int)IMassSpec_ENUMS.ACQSTATUS.STARTED);
			// Batch b1 and sample s1 give BASE_DATA_DIR/b1/s1.d.
			string data = Path.Combine(_dir, "data", "b1", "s1.d");
			WaitFor(() => Directory.Exists(data) && WorkListStatus() == 0);
			string text = File.ReadAllText(Directory.GetFiles(data).Single());
			Assert.Contains("s1", text);
			// The method name is resolved against METHOD_DIRECTORY into a full path.
			Assert.Contains(Path.Combine(_dir, "methods", "m1.m"), text);
		}

		[Fact]
		public void Stop_aborts_the_run_without_a_data_file()
		{
			Connect();
			_ms.set_sample("b2", "s2", "m1.m");
			_ms.RunWorkList();
			// The simulated acquisition waits 2 s before writing data, so a stop within that
			// window leaves no folder.
			WaitFor(() => WorkListStatus() == 1);
			_ms.StopWorkList();
			WaitFor(() => WorkListStatus() == 0);
			Assert.False(Directory.Exists(Path.Combine(_dir, "data", "b2", "s2.d")));
		}

		[Fact]
		public void Equilibrate_runs_the_equilibrate_method()
		{
			Connect();
			_ms.equilibrate();
			WaitFor(() => Status() == (int)IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATED);
		}

		[Fact]
		public void Standby_after_a_run_returns_to_ready()
		{
			Connect();
			_ms.set_sample("b1", "s1", "m1.m");
			_ms.start_acq(out _);
			WaitFor(() => Status() == (int)IMassSpec_ENUMS.ACQSTATUS.STARTED && WorkListStatus() == 0);
			_ms.standby();
			WaitFor(() => Status() == (int)IMassSpec_ENUMS.ACQSTATUS.READY);
		}

		[Fact]
		public void Failures_are_reported_and_stop_the_batch()
		{
			Connect();
			// missing.m is not under the methods folder, so the run fails. The batch is stopped
			// once, and error code 1 is reported once, after which GetLastError gives 0.
			_ms.set_sample("b3", "s3", "missing.m");
			_ms.start_acq(out _);
			WaitFor(() => StopBatchRuns() == 1);
			_ms.GetLastError(out int ecode);
			Assert.Equal(1, ecode);
			_ms.GetLastError(out ecode);
			Assert.Equal(0, ecode);
			Assert.Contains("missing.m", ErrorMsg(1));
			Assert.Equal((int)IMassSpec_ENUMS.ACQSTATUS.ERROR, Status());

			// A batch id that climbs out of the data folder is expected to cause a second stop and
			// a message under code -2.
			_ms.set_sample("../x", "s4", "m1.m");
			WaitFor(() => StopBatchRuns() == 2 && ErrorMsg(-2) != "");
		}

		[Fact]
		public void Disconnect_from_the_acquisition_software()
		{
			Connect();
			_ms.disconnect();
			WaitFor(() => { _ms.is_connected_mass_spec(out int c); return c == 0; });
		}
	}
}
