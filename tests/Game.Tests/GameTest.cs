using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The engine is one per process, as on a phone: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	/// <summary>
	/// Each test starts from a reset engine with a fresh data folder (a new player), the example's
	/// scenes registered, and the game server stand-in running in-process on a free loopback port.
	/// </summary>
	public abstract class GameTest
	{
		static GameServer _server;
		static string _data;

		protected GameTest()
		{
			if (_server == null)
			{
				var port = FreePort();
				_server = GameServer.Start(port);
				Environment.SetEnvironmentVariable("GAME_SERVER", "http://127.0.0.1:" + port + "/");
			}
			var last = _data;
			_data = Directory.CreateTempSubdirectory("game-test-").FullName;
			Host.Reset(_data);
			if (last != null)
				Directory.Delete(last, true);
			example.Scenes.Register();
		}

		protected static GameServer Server { get { return _server; } }

		/// <summary>
		/// From "Login" as a new guest into the Main scene (terms, privacy, models, guest login, start).
		/// </summary>
		protected static void EnterMain()
		{
			Host.LoadScene("Login");
			Type("wait 3", "tap _pop_agreements OnOK", "wait 1", "tap _pop_agreements OnOK", "wait 3",
				"tap uiLogin OnClickGuest", "wait 2", "tap uiLogin OnClickTabToStart", "wait 5");
		}

		protected static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		protected static string TextOf(string path)
		{
			var go = Host.Find(path);
			return go == null ? null : go.GetComponent<UnityEngine.UI.Text>().text;
		}

		/// <summary>
		/// Types commands into the start as a player would; returns what it printed.
		/// </summary>
		protected static string Type(params string[] lines)
		{
			var output = new StringWriter();
			foreach (var line in lines)
				example.Program.Do(line, output);
			return output.ToString();
		}
	}
}
