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
		Thread.Sleep(Timeout.Infinite);
	}
}
