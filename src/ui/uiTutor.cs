/*
 * Shows one tutorial page prefab at a time, loaded by asset path under _rt_page_base, forwards
 * prev/next clicks to it, and when the page ends passes the path to OnTutorEndHandlers before
 * destroying it.
 */
using UnityEngine;
using System;

namespace ui
{
	public class uiTutor : uiTransContainer 
	{

		[SerializeField] protected RectTransform _rt_page_base;
		protected uiTutorPage _cur_page = null;
		protected string _cur_page_path = string.Empty;

		public Action<string> OnTutorEndHandlers { get; set; }

		public void Show( string page_path )
		{
			if( _cur_page != null )
			{
				GameObject.Destroy( _cur_page.gameObject );
				_cur_page = null;
			}
			_cur_page_path = page_path;

			GameObject clone_page = misc.AssetManager.Instantiate<GameObject>( page_path );
			// If loading fails, the old page is already destroyed and nothing new is shown.
			if( clone_page == null ) return;

			clone_page.transform.SetParent( _rt_page_base );
			clone_page.transform.localScale = Vector3.one;

			_cur_page = clone_page.GetComponent<uiTutorPage>();

			// Moving the new page out and then in restarts its transition from the hidden state.
			MoveIn();
			_cur_page.MoveOut();
			_cur_page.MoveIn();
		}

		public void OnClickPrev()
		{
			if( _cur_page != null)
				_cur_page.OnPrev();
		}

		public void OnClickNext()
		{
			if( _cur_page != null)
				_cur_page.OnNext();
		}

		public void OnEndPage()
		{
			uiTutorPage end_page = _cur_page;
			if( OnTutorEndHandlers != null )
				OnTutorEndHandlers( _cur_page_path );
			// A handler that showed the next tutorial has already replaced the page and its handlers.
			if( _cur_page != end_page ) return;
			// Handlers are cleared so each registration fires for one tutorial only.
			OnTutorEndHandlers = null;
			
			GameObject.Destroy( _cur_page.gameObject );
			_cur_page = null;
			MoveOut();
		}
	}
}
