/*
 * Drives the options popup: it shows account, sound and language settings and links out to help
 * pages and support mail. MoveIn refills every label and slider from DataHelper, SoundHelper and
 * StringHelper each time the popup opens, so nothing shown is cached between openings. Slider
 * handlers write volumes straight back to SoundHelper. Google and Facebook sign-in run through
 * callbacks that refresh the connect buttons. A successful Google sign-in or a language change
 * reloads the Login scene. Help, guide, policy and terms pages open in the shared web view, at an
 * address built from a folder, the current language suffix and a file name.
 */
namespace ui
{
    using game;
    using misc;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.SocialPlatforms;
    using UnityEngine.UI;

    public class popOption : uiTransContainer
    {
        /// <summary>
        /// Each document address is base, folder, language suffix and file, in that order; the
        /// click handlers and the two static properties at the end spell out the same pieces
        /// inline.
        /// </summary>
        protected const string URL_BASE = "http://docs.game.example:28080/doc/";
        protected const string SUPPORT_DIR = "support/";
        protected const string SUPPORT_FILE = "/m.support_main.htm";
        protected const string GUIDE_DIR = "guides/";
        protected const string GUIDE_FILE = "/Parentsguide.htm";
        protected const string PRIVACY_DIR = "privacypolicy/";
        protected const string PRIVACY_FILE = "/PrivacyPolicy.htm";
        protected const string TERMS_DIR = "termsofservice/";
        protected const string TERMS_FILE = "/Termsofservice.htm";
        [SerializeField]
        protected Text _txt_version;
        [SerializeField]
        protected Image _img_portrait;
        [SerializeField]
        protected Text _txt_customer_name;
        [SerializeField]
        protected Text _txt_customer_code;
        [SerializeField]
        protected Text _txt_gamecenter;
        [SerializeField]
        protected Button _btn_gamecenter;
        [SerializeField]
        protected Text _txt_facebook;
        [SerializeField]
        protected Button _btn_facebook;
        [SerializeField]
        protected Slider _sld_bgm;
        [SerializeField]
        protected Slider _sld_fx;
        [SerializeField]
        protected Text _txt_language;
        [SerializeField]
        protected Text _txt_help;
        [SerializeField]
        protected Text _txt_guide;
        [SerializeField]
        protected Text _txt_forum;
        [SerializeField]
        protected Text _txt_policy;
        [SerializeField]
        protected Text _txt_terms;
        [SerializeField]
        protected Text _txt_qna;
        [SerializeField]
        protected uiTransBase _pop_language;
        [SerializeField]
        protected ToggleGroup _toggle_language;
        /// <summary>
        /// Filled in Start, so it stays null until then; the language handlers check for that
        /// before touching it.
        /// </summary>
        protected uiLanguageToggle[] _toggles_language;

        /// <summary>
        /// Hides the language sub-popup at startup. Passing true to GetComponentsInChildren also
        /// collects toggles on inactive objects, so the list is complete while the sub-popup is
        /// hidden.
        /// </summary>
        protected void Start()
        {
            this._pop_language.MoveOut();
            this._toggles_language = this._toggle_language.gameObject.GetComponentsInChildren<uiLanguageToggle>(true);
        }

        /// <summary>
        /// Reads all state fresh on each opening, so a sign-in, rename or language change made
        /// elsewhere shows up the next time the popup opens.
        /// </summary>
        public override bool MoveIn()
        {
            this._txt_version.text = "v" + Application.version;
            this._img_portrait.sprite = uiMain.instance.spr_player_avatar;
            if (DataHelper.googleAuthed)
            {
                this._txt_gamecenter.text = "Connected";
            }
            else
            {
                this._txt_gamecenter.text = "Googleplay";
            }
            // A connected account leaves nothing to press, so the button is disabled instead of
            // hidden; the Facebook button below follows the same rule.
            this._btn_gamecenter.interactable = !DataHelper.googleAuthed;
            if (Facebook.Unity.FB.IsLoggedIn)
            {
                this._txt_facebook.text = "Connected";
            }
            else
            {
                this._txt_facebook.text = "Facebook";
            }
            this._btn_facebook.interactable = !Facebook.Unity.FB.IsLoggedIn;
            // The localized templates take the alias or customer number as the {0} argument of
            // string.Format.
            this._txt_customer_name.text = string.Format(StringHelper.GetContentString("customername"), DataHelper.playerAlias);
            this._txt_customer_code.text = string.Format(StringHelper.GetContentString("customercode"), DataHelper.CustomerNo);
            // Writing normalizedValue sets the sliders without assuming their min and max, so the
            // stored volumes are treated as 0 to 1 fractions.
            this._sld_bgm.normalizedValue = MonoSingleton<SoundHelper>.instance.musicVolume;
            this._sld_fx.normalizedValue = MonoSingleton<SoundHelper>.instance.fxVolume;
            // The language label is looked up by key, so a suffix of en reads the content string
            // lang_en.
            this._txt_language.text = StringHelper.GetContentString("lang_" + Singleton<StringHelper>.instance.suffix);
            this._txt_help.text = StringHelper.GetContentString("help");
            this._txt_guide.text = StringHelper.GetContentString("guide");
            this._txt_forum.text = StringHelper.GetContentString("forum");
            this._txt_policy.text = StringHelper.GetContentString("policy");
            this._txt_terms.text = StringHelper.GetContentString("terms");
            this._txt_qna.text = StringHelper.GetContentString("qna");
            return base.MoveIn();
        }

        /// <summary>
        /// Hooked to the slider's change event; it also fires when MoveIn sets the value, which
        /// just writes the same volume back.
        /// </summary>
        public void OnChangeBGMValue()
        {
            MonoSingleton<SoundHelper>.instance.musicVolume = this._sld_bgm.normalizedValue;
        }

        public void OnChangeFXValue()
        {
            MonoSingleton<SoundHelper>.instance.fxVolume = this._sld_fx.normalizedValue;
        }

        public void OnClickForum()
        {
            // The COMMUNITY_URL game value has its double-quote characters removed before it is
            // used as the page address.
            uiMain.instance.pop_web_view.target_url = MonoSingleton<DataHelper>.instance.getGameValue("COMMUNITY_URL").str.Replace("\"", string.Empty);
            uiMain.instance.pop_web_view.MoveIn();
        }

        public void OnClickGameCenter()
        {
            // The callback runs later with the result; nothing changes here until it arrives.
            if (!DataHelper.googleAuthed)
            {
                Social.localUser.Authenticate(new Action<bool>(this.OnAuthenticateGoogle));
            }
        }

        public void OnClickGude()
        {
            // With a suffix of en this opens guides/en/Parentsguide.htm under the document base.
            uiMain.instance.pop_web_view.target_url = "http://docs.game.example:28080/doc/guides/" + Singleton<StringHelper>.instance.suffix + "/Parentsguide.htm";
            uiMain.instance.pop_web_view.MoveIn();
        }

        public void OnClickHelp()
        {
            uiMain.instance.pop_web_view.target_url = "http://docs.game.example:28080/doc/support/" + Singleton<StringHelper>.instance.suffix + "/m.support_main.htm";
            uiMain.instance.pop_web_view.MoveIn();
        }

        public void OnClickLanguage()
        {
            // Tapping before Start has filled the list does nothing, and the sub-popup does not
            // open.
            if (this._toggles_language != null)
            {
                for (int i = 0; i < this._toggles_language.Length; i++)
                {
                    // Turns on only the toggle for the active language, so the sub-popup opens
                    // showing the current choice.
                    this._toggles_language[i].isOn = this._toggles_language[i].language == Singleton<StringHelper>.instance.language;
                }
                this._pop_language.MoveIn();
            }
        }

        public void OnClickPolicy()
        {
            uiMain.instance.pop_web_view.target_url = "http://docs.game.example:28080/doc/privacypolicy/" + Singleton<StringHelper>.instance.suffix + "/PrivacyPolicy.htm";
            uiMain.instance.pop_web_view.MoveIn();
        }

        public void OnClickQnA()
        {
            string str = WWW.EscapeURL(StringHelper.GetContentString("mailtitle") + " " + DateTime.Now.ToString("yyyy-MM-dd")).Replace("+", "%20");
            Application.OpenURL("mailto:" + MonoSingleton<DataHelper>.instance.getGameValue("SUPPORT_MAIL").str + "?subject=" + str);
        }

        public void OnClickTerms()
        {
            uiMain.instance.pop_web_view.target_url = "http://docs.game.example:28080/doc/termsofservice/" + Singleton<StringHelper>.instance.suffix + "/Termsofservice.htm";
            uiMain.instance.pop_web_view.MoveIn();
        }

        /// <summary>
        /// The first toggle found on wins. If none is on, the current language stays and nothing
        /// happens, as it does when the same language is picked again.
        /// </summary>
        public void OnChangeLanguage()
        {
            if (this._toggles_language != null)
            {
                Language language = Singleton<StringHelper>.instance.language;
                for (int i = 0; i < this._toggles_language.Length; i++)
                {
                    if (this._toggles_language[i].isOn)
                    {
                        language = this._toggles_language[i].language;
                        break;
                    }
                }
                if (language != Singleton<StringHelper>.instance.language)
                {
                    Singleton<StringHelper>.instance.language = language;
                    // Reloading the Login scene makes every screen rebuild its text in the new
                    // language.
                    SceneLoader.LoadScene("Login");
                }
            }
        }

        public void OnClickFacebook()
        {
            if (!Facebook.Unity.FB.IsLoggedIn)
            {
                // Asks for public_profile and user_friends; popProfile asks for the same set, and
                // its friends tab needs user_friends.
                Facebook.Unity.FB.LogInWithReadPermissions(new List<string> { "public_profile", "user_friends" }, new Facebook.Unity.FacebookDelegate<Facebook.Unity.ILoginResult>(this.OnFaceBookLogin));
            }
            else
            {
                // Cannot be reached from the UI while the button is disabled for a logged-in user,
                // but the guard still holds if the handler is called directly.
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("alreadyloginfacebook"));
            }
        }

        /// <summary>
        /// Stores the result either way. On success the platform user id is kept as googleCode, and
        /// Login is reloaded so the session starts again with the linked account.
        /// </summary>
        protected void OnAuthenticateGoogle(bool auth)
        {
            DataHelper.googleAuthed = auth;
            if (auth)
            {
                DataHelper.googleCode = Social.localUser.id;
                SceneLoader.LoadScene("Login");
            }
            else
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("googleauthfail"));
            }
        }

        /// <summary>
        /// The label and button are refreshed from FB.IsLoggedIn before the result is checked, so
        /// they are right even when the login fails.
        /// </summary>
        protected void OnFaceBookLogin(Facebook.Unity.IResult result)
        {
            if (Facebook.Unity.FB.IsLoggedIn)
            {
                this._txt_facebook.text = "Connected";
            }
            else
            {
                this._txt_facebook.text = "Facebook";
            }
            this._btn_facebook.interactable = !Facebook.Unity.FB.IsLoggedIn;
            // A null result, an error, a cancel and an empty raw result all give the same
            // failloginfacebook warning. Only a non-empty raw result counts as success.
            if (result == null)
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("failloginfacebook"));
            }
            else if (!string.IsNullOrEmpty(result.Error))
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("failloginfacebook"));
            }
            else if (result.Cancelled)
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("failloginfacebook"));
            }
            else if (!string.IsNullOrEmpty(result.RawResult))
            {
                // On success the avatar is refreshed, and the token's user id is stored and sent
                // to the server with RequestFacebookUpdate.
                uiMain.instance.AdjustPlayerAvatar();
                DataHelper.facebookID = Facebook.Unity.AccessToken.CurrentAccessToken.UserId;
                MonoSingleton<NetHelper>.instance.RequestFacebookUpdate(DataHelper.facebookID);
            }
            else
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("failloginfacebook"));
            }
        }

        /// <summary>
        /// Static, so other screens can get the localized privacy address without an instance of
        /// the popup; terms_url works the same way.
        /// </summary>
        public static string privacy_url
        {
            get
            {
                return ("http://docs.game.example:28080/doc/privacypolicy/" + Singleton<StringHelper>.instance.suffix + "/PrivacyPolicy.htm");
            }
        }

        public static string terms_url
        {
            get
            {
                return ("http://docs.game.example:28080/doc/termsofservice/" + Singleton<StringHelper>.instance.suffix + "/Termsofservice.htm");
            }
        }
    }
}
