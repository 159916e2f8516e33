/*
 * A popup that shows the page at target_url in a WebViewObject, which is added to _obj_view on the
 * first move-in and removed when the popup is destroyed. Each move-in loads the URL again into a
 * hidden view. OnLoadedURL shows the view only if the popup is not moving out or out. OnOK hides
 * the view, moves the popup out and runs OnOKHandler once.
 */
using UnityEngine;
using misc;
using System;
using ui;
using game;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ui
{
    public class popAgreements : uiTransContainer
    {
        [SerializeField] protected GameObject _obj_view;
        /// <summary>
        /// Authored for a 1600-pixel-high screen. Its x, width, y and height are passed to
        /// SetMargins in that order after scaling.
        /// </summary>
        [SerializeField] protected Rect _rt_margine;
        [SerializeField] protected Text _txt_agree;
        protected WebViewObject _webView;
        protected string _target_url = string.Empty;
        public string target_url { 
            set { _target_url = value; }
        }

        public Action OnOKHandler { get; set; }
        
        protected void OnDestroy()
        {
            if (null != _webView)
            {
                // This removes the object the view component was added to, which is _obj_view's
                // game object.
                DestroyImmediate(_webView.gameObject);
                _webView = null;
            }
        }

        public override bool MoveIn()
        {
            _txt_agree.text = StringHelper.GetSystemString("agree");
            return base.MoveIn();
        }

        public override void OnMoveIn()
        {
            // The view is created once and reused, so later move-ins only reload the URL.
            if (_webView == null)
                CreateWebView();
            _webView.LoadURL(_target_url);
            base.OnMoveIn();
        }

        protected void CreateWebView()
        {
            _webView = _obj_view.AddComponent<WebViewObject>();
            _webView.Init(
                null, 
                false, 
                string.Empty, 
                OnLoadFailed, 
                OnLoadedURL, 
                false);
            // For example, on an 800-pixel-high screen the rate is 0.5 and a margin of 40 becomes
            // 20.
            float rate = Screen.height / 1600f;
            _webView.SetMargins(
                (int)(_rt_margine.x * rate), 
                (int)(_rt_margine.width * rate), 
                (int)(_rt_margine.y * rate), 
                (int)(_rt_margine.height * rate));
            // The view starts hidden and is shown only by OnLoadedURL once a page has loaded.
            _webView.SetVisibility(false);
        }

        protected void OnLoadedURL(string url)
        {
            switch (_state)
            {
                // A load that finishes after the popup has started moving out keeps the view
                // hidden, so it does not appear over a closing popup.
                case MoveState.MoveOut:
                case MoveState.Out:
                    if (_webView != null)
                        _webView.SetVisibility(false);
                    break;
                default:
                    if (gameObject.activeInHierarchy && _webView != null)
                        _webView.SetVisibility(true);
                    break;
            }
        }

        /// <summary>
        /// Load failures do nothing, so the view stays hidden.
        /// </summary>
        protected void OnLoadFailed(string error)
        {
        }

        public void OnOK()
        {
            if (_webView != null)
                _webView.SetVisibility(false);

            MoveOut();

            // The handler is cleared before it is called, so each assignment runs at most once and
            // the handler may set a new one.
            Action action = OnOKHandler;
            OnOKHandler = null;
            if (action != null)
                action();
        }
    }
}
