// Stand-in for the RapidFire control system: serves the RapidFireIF calls that a component makes,
// printing each, and sends the IMassSpec calls read from standard input, one a line, to the
// component, printing each reply.
// Usage: RapidFire <listen port> <component host> <component port>
using System;
using Biocius.BTIF;
using Biocius.RemoteInterfaceFactory;

class RapidFire : RapidFireIF
{
	public bool initialize(string name)
	{
		Console.WriteLine("<- initialize " + name);
		return true;
	}

	public int log_msg(string msg, int msg_level)
	{
		Console.WriteLine("<- log_msg " + msg);
		return (0);
	}

	public int stop_batch_run(int code, string msg)
	{
		Console.WriteLine("<- stop_batch_run " + code + " " + msg);
		return (0);
	}

	static void Main(string[] args)
	{
		Remote.Serve(int.Parse(args[0]), typeof(RapidFireIF), new RapidFire());

		string line;
		while ((line = Console.ReadLine()) != null) {
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				continue;
			try {
				Console.WriteLine("-> " + line + " : " + Remote.Call(args[1], int.Parse(args[2]), string.Join("\t", words)));
			} catch (Exception ex) {
				Console.WriteLine("-> " + line + " : " + ex.Message);
			}
		}
	}
}
