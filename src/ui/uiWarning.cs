using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
	/// <summary>
	/// Short warnings over the screen. Each message stays for its own time (3 s unless given),
	/// newer ones below older ones; the text hides when none is left.
	/// </summary>
	public class uiWarning : MonoBehaviour
	{
		protected const float SHOW_TIME = 3.0f;

		protected class Message
		{
			public string text;
			public float remain;
		}

		//===================================================
		[SerializeField] protected Text _txt_message;

		protected List<Message> _messages = new List<Message>();
		//===================================================
		protected void Start()
		{
			Adjust();
		}

		public void AddMessage(string message, float show_time = SHOW_TIME)
		{
			Message msg = new Message();
			msg.text = message;
			msg.remain = show_time;
			_messages.Add(msg);

			Adjust();
		}

		protected void Adjust()
		{
			List<string> lines = new List<string>();
			for (int i = 0; i < _messages.Count; ++i)
				lines.Add(_messages[i].text);

			_txt_message.text = string.Join("\n", lines.ToArray());
			_txt_message.gameObject.SetActive(_messages.Count > 0);
		}

		protected void Update()
		{
			if (_messages.Count <= 0) return;

			float elapsed = Time.deltaTime;
			int count = _messages.Count;
			for (int i = _messages.Count - 1; i >= 0; --i)
			{
				_messages[i].remain -= elapsed;
				if (_messages[i].remain <= 0f)
					_messages.RemoveAt(i);
			}

			if (count != _messages.Count)
				Adjust();
		}
	}
}
