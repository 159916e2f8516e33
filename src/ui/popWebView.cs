/*
 * Shows a web page inside a popup with back, home and forward buttons and a loading indicator. The
 * owner sets target_url before the popup moves in. OnMoveIn creates the WebViewObject on first use
 * and loads that URL, and the view stays hidden until OnLoadedURL reports a load while the popup
 * isn't leaving. MoveOut hides the view and shows the loading indicator again, so the next opening
 * starts from the loading state.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
    public class popWebView : uiTransContainer
    {
        [SerializeField]
        protected GameObject _obj_view;
        [SerializeField]
        protected uiTransBase _ui_loading;

        [SerializeField]
        protected Button _btn_back;
        [SerializeField]
        protected Button _btn_home;
        [SerializeField]
        protected Button _btn_forward;
        
        protected WebViewObject _webView;

        protected string _target_url = string.Empty;

        /// <summary>
        /// Write-only; OnMoveIn and OnClickHome read the stored value.
        /// </summary>
        public string target_url { set { _target_url = value; } }

        protected void Start()
        {
            _ui_loading.MoveIn();
        }

        protected void OnDestroy()
        {
            if (null != _webView)
            {
                // The web view component sits on _obj_view, so this destroys that object along
                // with it.
                DestroyImmediate(_webView.gameObject);
                _webView = null;
            }
        }

        public override bool MoveIn()
        {
            _ui_loading.MoveIn();

            return base.MoveIn();
        }

        protected void CreateWebView()
        {
            // OnLoadFailed and OnLoadedURL are passed to Init as callbacks.
            _webView = _obj_view.AddComponent<WebViewObject>();
            _webView.Init(null, false, string.Empty, OnLoadFailed, OnLoadedURL, false);
            // The top margin scales 128 by screen height over 1600: an 800-pixel-high screen gives
            // 64, and a 1600-pixel screen gives 128.
            _webView.SetMargins(0, (int)(128 * Screen.height / 1600.0f), 0, 0);
            // The view stays hidden until the first load completes.
            _webView.SetVisibility(false);
        }

        public override void OnMoveIn()
        {
            if (_webView == null)
            {
                CreateWebView();
            }

            _webView.LoadURL(_target_url);
            

            base.OnMoveIn();
        }

        public override bool MoveOut()
        {
            if (null != _webView)
            {
                _webView.SetVisibility(false);
            }

            _ui_loading.MoveIn();
            
            return base.MoveOut();
        }

        protected void OnLoadedURL(string url)
        {
            // A load can finish after closing has begun; in the MoveOut and Out states the view is
            // kept hidden so it can't appear over a closing popup.
            switch (_state)
            {
                case MoveState.MoveOut:
                case MoveState.Out:
                    if (null != _webView)
                    {
                        _webView.SetVisibility(false);
                    }
                    break;

                default:
                    // Nothing changes while the object is inactive or the view doesn't exist.
                    if (false == gameObject.activeInHierarchy || null == _webView)
                        break;

                    _ui_loading.MoveOut();

                    _webView.SetVisibility(true);
                    // Back and forward availability is refreshed after every completed load.
                    _btn_back.interactable = _webView.CanGoBack();
                    _btn_forward.interactable = _webView.CanGoForward();
                    break;
            }
        }

        protected void OnLoadFailed(string error)
        {
            return;
        }

        public void OnClickForward()
        {
            if (null != _webView && _webView.CanGoForward())
            {
                _webView.GoForward();
            }
        }

        /// <summary>
        /// Home reloads the stored target URL, not the current page.
        /// </summary>
        public void OnClickHome()
        {
            if (null != _webView)
            {
                _webView.LoadURL(_target_url);
            }
        }

        public void OnClickBack()
        {
            // Back only acts when the view reports history; forward uses the same guard.
            if (null != _webView && _webView.CanGoBack())
            {
                _webView.GoBack();
            }
        }

    }
}
