using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace example
{
	/// <summary>
	/// The start: does the host's part of the phone. Loads "Login" and reads commands from
	/// standard input, one a line (see README.md). Frames run only on `wait`, plus one frame
	/// after each `tap` and `key` so their effects show.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var data = Environment.GetEnvironmentVariable("GAME_DATA");
			if (string.IsNullOrEmpty(data))
				data = Path.Combine(Directory.GetCurrentDirectory(), ".gamedata");
			Directory.CreateDirectory(data);

			Host.Reset(data);
			Scenes.Register();
			Host.LoadScene("Login");

			string line;
			while ((line = Console.ReadLine()) != null && Do(line, Console.Out))
			{
			}
		}

		/// <summary>
		/// Runs one command line; false on `quit` and once the game has quit.
		/// </summary>
		public static bool Do(string line, TextWriter output)
		{
			// Words are split on spaces; "double quotes" keep a name with spaces in one word.
			var words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
			if (words.Length == 0 || words[0].StartsWith("#"))
				return true;

			switch (words.Length > 1 || words[0] == "show" || words[0] == "quit" ? words[0] : "help")
			{
			case "tap":
				if (words.Length < 3 || !Host.Tap(words[1], words[2], words.Length > 3 ? words[3] : null))
					output.WriteLine("no active object " + (words.Length > 1 ? words[1] : "(none)"));
				Host.Frame();
				break;
			case "wait":
				Host.Run(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
				break;
			case "away":	// the app is in the background that long, then one frame runs
				Host.Away(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
				Host.Frame();
				break;
			case "key":
				Host.PressKey(Enum.Parse<KeyCode>(words[1]));
				Host.Frame();
				break;
			case "show":
				foreach (var shown in Host.ShownTexts().Where(s => s.text.Length > 0))
					output.WriteLine(Host.PathOf(shown.component.gameObject) + ": " + shown.text.Replace("\n", "\\n"));
				foreach (var log in Host.TakeLog())
					output.WriteLine("log: " + log);
				break;
			case "quit":
				return false;
			default:
				output.WriteLine("commands: tap <object> <method> [argument], wait <seconds>, away <seconds>, show, key <KeyCode>, quit");
				break;
			}
			return !Host.HasQuit;
		}
	}
}
