/*
 * Mail popup with news, attack log and defense log tabs. Choosing a tab disables the toggles and
 * moves the _ui_changing overlay in after the frame ends. When OnTransIn reports the overlay in,
 * the old entries are cleared and the new tab's data is requested. Each list handler stores its
 * data, hides the overlay and builds one entry per item; OnTransOut then re-enables the toggles.
 * Each tab's scroll position is saved on clearing and restored after rebuilding.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using game;
using misc;

namespace ui
{
	public class popMail : uiTransContainer
	{
		public enum EntryType
		{
			News = 0,
			PlunderLog = 1
		};

		/// <summary>
		/// Values double as toggle indices, because OnContentsToggle casts the index of the first
		/// toggle that is on to Content. None means no tab is shown.
		/// </summary>
		public enum Content
		{
			None = -1,
			News = 0,
			Attack = 1,
			Defense = 2
		}

		//===================================================
		[SerializeField] protected Toggle[] _tab_contenst;
		[SerializeField] protected ScrollRect _sc_contents;
		[SerializeField] protected Transform _grp_contents;

		/// <summary>
		/// Index 0 is the news entry template. Index 1 is the plunder log template, shared by the
		/// attack and defense tabs.
		/// </summary>
		[SerializeField] protected GameObject[] _obj_contents;

		[SerializeField] protected GameObject _eff_new_adefense;

		[SerializeField] protected uiTransBase _ui_changing;

		protected List<PlunderResult> _attack_logs;
		protected List<PlunderResult> _defense_logs;
		protected List<NewsModel> _news_models;

		/// <summary>
		/// _curr_tab is the tab whose entries are shown. _next_tab is the tab picked while the
		/// overlay moves in.
		/// </summary>
		protected Content _curr_tab = Content.None;
		protected Content _next_tab = Content.None;

		protected List<grpNewsEntry> _news = new List<grpNewsEntry>();
		protected List<grpPlunderLogEntry> _plunder_logs = new List<grpPlunderLogEntry>();
		//===================================================
		public popMail() {}

		protected void Start()
		{
			for (int i = 0; i < _obj_contents.Length; ++i)
			{
				_obj_contents[i].SetActive(false);
			}
			_ui_changing.MoveOut();
		}

		protected void OnDestroy()
		{
			NetHelper.instance.RemoveListener(this);
		}

		public override bool MoveIn()
		{
			base.MoveIn();

			// Listening is limited to the time between MoveIn and MoveOut; OnDestroy also removes
			// the listener.
			NetHelper.instance.AddDataListener(this);

			// Reopens the last tab, or News the first time. _curr_tab is set to None so that
			// OnChangeContents does not return early for the same tab.
			Content next_tab = _curr_tab;
			_curr_tab = Content.None;
			if (next_tab == Content.None)
			{
				next_tab = Content.News;
			}

			OnChangeContents(next_tab);
			return true;
		}

		public override bool MoveOut()
		{
			NetHelper.instance.RemoveListener(this);

			// ClearContents saves the scroll position and sets _curr_tab to None. The tab is put
			// back afterwards so the next MoveIn reopens it.
			Content next_tab = _curr_tab;
			ClearContents();
			_curr_tab = next_tab;

			return base.MoveOut();
		}

		//===================================================
		protected void OnTransIn(uiTransBase ui_in)
		{
			if (_ui_changing == ui_in)
			{
				ClearContents();
				_curr_tab = _next_tab;
				switch (_curr_tab)
				{
					case Content.News:
						NetHelper.instance.RequestCheckNews(StringHelper.instance.suffix);
						break;
					case Content.Attack:
						NetHelper.instance.RequestPlunderAtkLogs();
						break;
					case Content.Defense:
						NetHelper.instance.RequestPlunderDefLogs();
						break;
				}
			}
		}

		protected void OnTransOut(uiTransBase ui_in)
		{
			if (_ui_changing == ui_in)
			{
				for (int i = 0; i < _tab_contenst.Length; ++i)
				{
					_tab_contenst[i].interactable = true;
				}
			}
		}

		public void OnContentsToggle()
		{
			for (int i = 0; i < _tab_contenst.Length; ++i)
			{
				if (_tab_contenst[i].isOn)
				{
					OnChangeContents((Content)i);
					break;
				}
			}
		}
		
		protected void OnChangeContents(Content next)
		{
			// Choosing the tab already shown does nothing.
			if (next == _curr_tab) return;

			for (int i = 0; i < _tab_contenst.Length; ++i)
			{
				_tab_contenst[i].interactable = false;
			}

			_next_tab = next;

			uiMain.instance.PlayUXSound("touch");

			// The new-defense marker is refreshed on every tab change.
			_eff_new_adefense.SetActive(DataHelper.instance.hasNewDefenseLog());

			StartCoroutine(WaitChangeContents());
		}
		
		protected IEnumerator WaitChangeContents()
		{
			yield return new WaitForEndOfFrame();

			_ui_changing.MoveIn();
		}

		protected void ClearContents()
		{
			switch (_curr_tab)
			{
				// The keys news, attacks and defenses must match those read in the Create methods.
				// When nothing was saved, those reads fall back to 1.0.
				case Content.News: DataHelper.setScrollPosition("news", _sc_contents.normalizedPosition.y); break;
				case Content.Attack: DataHelper.setScrollPosition("attacks", _sc_contents.normalizedPosition.y); break;
				case Content.Defense: DataHelper.setScrollPosition("defenses", _sc_contents.normalizedPosition.y); break;
			}

			for (int i = 0; i < _news.Count; ++i)
			{
				GameObject.Destroy(_news[i].gameObject);
			}
			_news.Clear();

			for (int i = 0; i < _plunder_logs.Count; ++i)
			{
				GameObject.Destroy(_plunder_logs[i].gameObject);
			}
			_plunder_logs.Clear();

			_curr_tab = Content.None;
		}

		protected void OnNews(List<NewsModel> news)
		{
			_news_models = news;
			CreateNews();
		}

		protected void CreateNews()
		{
			_ui_changing.MoveOut();
			for (int i = 0; i < _news_models.Count; ++i)
			{
				GameObject obj = GameObject.Instantiate<GameObject>(_obj_contents[0]);

				obj.transform.SetParent(_grp_contents);
				obj.transform.localScale = Vector3.one;
				obj.SetActive(true);

				grpNewsEntry grp = obj.GetComponent<grpNewsEntry>();
				grp.news_model = _news_models[i];
				_news.Add(grp);
			}
			uiMain.instance.ScrollNextFrame(_sc_contents, new Vector2(0, DataHelper.getScrollPosition("news", 1.0f)));
		}

		protected void OnPlunderAtkLogs(List<PlunderResult> logs)
		{
			_attack_logs = logs;
			CreateAttacks();
		}

		protected void CreateAttacks()
		{
			_ui_changing.MoveOut();
			for (int i = 0; i < _attack_logs.Count; ++i)
			{
				GameObject obj = GameObject.Instantiate<GameObject>(_obj_contents[1]);

				obj.transform.SetParent(_grp_contents);
				obj.transform.localScale = Vector3.one;
				obj.SetActive(true);

				grpPlunderLogEntry grp = obj.GetComponent<grpPlunderLogEntry>();
				grp.is_atk_mode = true;
				grp.result = _attack_logs[i];
				_plunder_logs.Add(grp);
			}
			uiMain.instance.ScrollNextFrame(_sc_contents, new Vector2(0, DataHelper.getScrollPosition("attacks", 1.0f)));
		}

		protected void OnPlunderDefLogs(List<PlunderResult> logs)
		{
			_defense_logs = logs;
			CreateDefenses();
		}

		protected void CreateDefenses()
		{
			_ui_changing.MoveOut();
			// Defense logs are added from last to first, so they show in reverse of the received
			// order. Attack logs keep their order.
			for (int i = _defense_logs.Count - 1; i >= 0; --i)
			{
				GameObject obj = GameObject.Instantiate<GameObject>(_obj_contents[1]);

				obj.transform.SetParent(_grp_contents);
				obj.transform.localScale = Vector3.one;
				obj.SetActive(true);

				grpPlunderLogEntry grp = obj.GetComponent<grpPlunderLogEntry>();
				grp.is_atk_mode = false;
				grp.result = _defense_logs[i];
				_plunder_logs.Add(grp);
			}
			uiMain.instance.ScrollNextFrame(_sc_contents, new Vector2(0, DataHelper.getScrollPosition("defenses", 1.0f)));
		}
	}
}
