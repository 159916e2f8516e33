/*
 * Steps through an ordered list of sub-panels, showing one at a time, and hands control to
 * uiTutor.OnEndPage when Next is pressed on the last one.
 */
using UnityEngine;

namespace ui
{
	public class uiTutorPage : uiTransContainer 
	{
		[SerializeField] protected uiTransContainer[] _pages;
		protected int _curr_page;

		public override bool MoveIn ()
		{
			return base.MoveIn ();
		}
		public override void OnMoveIn ()
		{
			base.OnMoveIn ();
			// Every move-in restarts at the first sub-panel.
			_curr_page = 0;
			_pages[ _curr_page ].MoveIn();
		}

		public void OnPrev()
		{
			if( _curr_page <= 0 ) return;
			_pages[ _curr_page ].MoveOut();
			--_curr_page;
			_pages[ _curr_page ].MoveIn();
		}
		public void OnNext()
		{
			if( _curr_page >= (_pages.Length-1) )
			{
				uiMain.instance.ui_tutor.OnEndPage();
				return;
			}
			_pages[ _curr_page ].MoveOut();
			++_curr_page;
			_pages[ _curr_page ].MoveIn();
		}
	}
}
