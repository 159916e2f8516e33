using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Facebook.Unity;
using game;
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
		protected const string TUTOR = "/prefabs/tutor/grpTutor003.prefab";

		static GameServer _server;
		static string _data;
		// The data folders of the other phones; the engine has left those of earlier tests.
		static readonly List<string> _phones = new List<string>();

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
			foreach (var phone in _phones)
				Directory.Delete(phone, true);
			_phones.Clear();
			example.Scenes.Register();
			SignOutOfFacebook();
			Environment.SetEnvironmentVariable("FB_USER_ID", null);
		}

		/// <summary>
		/// The Facebook stand-in's login lives for the process, as on a phone: each test, and each
		/// other phone, starts signed out.
		/// </summary>
		protected static void SignOutOfFacebook()
		{
			typeof(AccessToken).GetProperty("CurrentAccessToken").SetValue(null, null);
		}

		protected static GameServer Server { get { return _server; } }

		/// <summary>
		/// The player of the phone in use, on the server.
		/// </summary>
		protected static GameServer.PlayerState Me { get { return Server.Players[DataHelper.playerCode]; } }

		protected static BuildingBean Castle(GameServer.PlayerState p)
		{
			return p.buildings.First(b => b.btype == (int)BuildType.Castle);
		}

		protected static string Alias(string pcode)
		{
			lock (Server) return Server.Players[pcode].alias;
		}

		/// <summary>
		/// Another phone: a fresh engine on a new data folder, deleted when the next test starts.
		/// </summary>
		protected static string NewPhone()
		{
			var phone = Directory.CreateTempSubdirectory("phone-").FullName;
			_phones.Add(phone);
			Phone(phone);
			return phone;
		}

		/// <summary>
		/// Back on that phone's data folder, with a fresh engine.
		/// </summary>
		protected static void Phone(string data)
		{
			Host.Reset(data);
			example.Scenes.Register();
		}

		/// <summary>
		/// The player's mines and orchards yield nothing meanwhile: its gold and food stay 1,000.
		/// </summary>
		protected static void StopProduction(GameServer.PlayerState p)
		{
			lock (Server)
			{
				foreach (var b in p.buildings.Where(b => b.btype == (int)BuildType.GoldMine || b.btype == (int)BuildType.FoodOrchard))
					p.ends[b.bid] = double.MaxValue;
				p.gold = p.food = 1000;
			}
		}

		/// <summary>
		/// The first battle on a phone shows the battle tutorial's three pages first.
		/// </summary>
		protected static void PassTutorial()
		{
			Type("wait 1");
			if (DataHelper.isTutorCompleted(TUTOR))
				return;
			Type("tap _ui_tutor OnClickNext", "wait 1", "tap _ui_tutor OnClickNext", "wait 1", "tap _ui_tutor OnClickNext", "wait 1");
		}

		protected static void NoErrors()
		{
			Assert.DoesNotContain(Host.TakeLog(), line => line.StartsWith("Exception") || line.StartsWith("Error"));
		}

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
