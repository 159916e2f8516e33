// Stand-in for the game's server: `dotnet run --project stubs/Server -- <port>` serves
// http://127.0.0.1:<port>/ until the process is killed (Ctrl+C).
using System;
using System.Threading;

public static class Program
{
	public static void Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 28080;
		var server = GameServer.Start(port);
		Console.WriteLine("Game server stand-in on http://127.0.0.1:" + port + "/ (set GAME_SERVER to it)");
		// The operator's settings, typed while it runs: open <n>, minappversion <v>, modeltime <text>, raid <pcode> <seconds>.
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			var w = line.Split(' ', 2);
			if (w.Length < 2) continue;
			lock (server)
			{
				if (w[0] == "open") server.Open = int.Parse(w[1]);
				else if (w[0] == "minappversion") server.MinAppVersion = w[1];
				else if (w[0] == "modeltime") server.ModelTime = w[1];
			}
			if (w[0] == "raid") server.Raid(w[1].Split(' ')[0], float.Parse(w[1].Split(' ')[1]));
		}
		Thread.Sleep(Timeout.Infinite);
	}
}
