/*
 * Drives the profile popup, with three tabs: profile details, achievements and game friends.
 * Switching tabs is a two-step handshake. OnChangeContents disables the tabs and records
 * _next_tab, then brings in the _ui_changing cover one frame later. When OnTransIn reports that
 * cover, it clears the old rows and builds the new tab. Each builder ends by moving the cover out,
 * and OnTransOut then turns the tabs back on. While the Achieve tab is built, local achievement
 * progress is also pushed to the Unity Social platform. The friends tab may first query the
 * Facebook Graph API and send any new friend ids to the server.
 */
namespace ui
{
    using game;
    using misc;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.SocialPlatforms;
    using UnityEngine.UI;

    public class popProfile : uiTransContainer
    {
        [SerializeField]
        protected Toggle[] _tab_contenst;
        [SerializeField]
        protected ScrollRect _sc_contents;
        [SerializeField]
        protected Transform _grp_contents;
        [SerializeField]
        protected GameObject[] _obj_contents;
        [SerializeField]
        protected grpProfile _grp_profile;
        [SerializeField]
        protected GameObject _eff_new_achieve;
        [SerializeField]
        protected uiTransBase _ui_changing;
        [SerializeField]
        protected popInviteFriends _pop_invite;
        [SerializeField]
        protected Text _txt_invite_desc;
        [SerializeField]
        protected uiTransBase _pop_change_name;
        [SerializeField]
        protected InputField _input_name;
        /// <summary>
        /// _curr_tab is the tab now built; None means nothing is built, or a rebuild is forced.
        /// _next_tab holds the choice while the cover transition runs.
        /// </summary>
        protected Content _curr_tab = Content.None;
        protected Content _next_tab = Content.None;
        /// <summary>
        /// Rows created by the builders; ClearContents destroys their game objects and empties both
        /// lists.
        /// </summary>
        protected List<grpAchievement> _achieves = new List<grpAchievement>();
        protected List<grpGameFriend> _friends = new List<grpGameFriend>();
        /// <summary>
        /// Null until LoadAchievements returns, and kept for the life of the popup, so later visits
        /// to the Achieve tab reuse it.
        /// </summary>
        protected IAchievement[] _platform_achieves;

        /// <summary>
        /// For each achievement model, walks its groups, which look like tiers each tied to a
        /// platform achievement id. It reports local progress for each platform achievement that
        /// exists and is not completed. Progress is acc divided by the group amount, clamped to
        /// 0..1 and truncated to a whole percent. It is only reported when that percent differs
        /// from the platform's value.
        /// </summary>
        protected void AdjustPlatformAchieves()
        {
            if (this._platform_achieves != null)
            {
                IEnumerator<AchieveModel> it_achieve_model = MonoSingleton<DataHelper>.instance.it_achieve_model;
                while (it_achieve_model.MoveNext())
                {
                    AchieveModel current = it_achieve_model.Current;
                    Achieve achieve = MonoSingleton<DataHelper>.instance.getAchieve(current.type);
                    bool flag = false;
                    for (int i = 0; i < current.groups.Count; i++)
                    {
                        IAchievement platformAchieve = this.getPlatformAchieve(current.groups[i].platformid);
                        if ((platformAchieve != null) && !platformAchieve.completed)
                        {
                            // For example, acc 30 with amount 40 gives 0.75, so 75 is reported;
                            // acc 50 gives 1.25, which clamps to 100. A missing local record
                            // counts as 0.
                            float acc = (achieve == null) ? 0f : achieve.acc;
                            float num3 = acc / ((float) current.groups[i].amount);
                            if (num3 < 0f)
                            {
                                num3 = 0f;
                            }
                            if (num3 > 1f)
                            {
                                num3 = 1f;
                            }
                            int num4 = (int) (num3 * 100f);
                            if (num4 != (int) platformAchieve.percentCompleted)
                            {
                                platformAchieve.percentCompleted = (double) num4;
                                // A hidden platform achievement is reported at 0 first, before the
                                // real percent.
                                if (platformAchieve.hidden)
                                {
                                    Social.ReportProgress(platformAchieve.id, 0.0, success => 
                                    {
                                    });
                                }
                                Social.ReportProgress(platformAchieve.id, (double) num4, success => 
                                {
                                });
                            }
                            // Once a group qualifies as current, meaning no local record, clear
                            // equal to 0, or clear equal to the group's tid, the next eligible
                            // group is still reported and then the loop stops. Tiers further on
                            // are left untouched.
                            if (flag)
                            {
                                break;
                            }
                            if ((achieve == null) || ((achieve.clear == 0) || (achieve.clear == current.groups[i].tid)))
                            {
                                flag = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches the view to the profile panel and fills it. The best rank comes from the
        /// bestrank achievement's accumulated value and shows 0 when there is none.
        /// </summary>
        protected void AdjustProfile()
        {
            this._ui_changing.MoveOut();
            this._sc_contents.gameObject.SetActive(false);
            this._grp_profile._group.gameObject.SetActive(true);
            this._grp_profile._img_portrait.sprite = uiMain.instance.spr_player_avatar;
            this._grp_profile._txt_customer_name.text = string.Format(StringHelper.GetContentString("customername"), DataHelper.playerAlias);
            this._grp_profile._txt_customer_code.text = string.Format(StringHelper.GetContentString("customercode"), DataHelper.CustomerNo);
            this._grp_profile._txt_cur_rank_point.text = StringHelper.MakeCommaNumber(MonoSingleton<DataHelper>.instance.rankpoint);
            Achieve achieve = MonoSingleton<DataHelper>.instance.getAchieve("bestrank");
            this._grp_profile._txt_best_rank_point.text = (achieve == null) ? "0" : StringHelper.MakeCommaNumber(achieve.acc);
            string hello_msg = MonoSingleton<DataHelper>.instance.hello_msg;
            // An empty saved greeting shows the localized default built from the alias.
            if (hello_msg.Length <= 0)
            {
                hello_msg = string.Format(StringHelper.GetContentString("defaulthello"), DataHelper.playerAlias);
            }
            this._grp_profile._input_hello.text = hello_msg;
        }

        /// <summary>
        /// Creates one row per achievement model by cloning the first template, then restores the
        /// saved scroll position. It defaults to 1, the top in a ScrollRect's normalized vertical
        /// space.
        /// </summary>
        protected void CreateAchieves()
        {
            this._ui_changing.MoveOut();
            this._sc_contents.gameObject.SetActive(true);
            this._grp_profile._group.gameObject.SetActive(false);
            IEnumerator<AchieveModel> it_achieve_model = MonoSingleton<DataHelper>.instance.it_achieve_model;
            while (it_achieve_model.MoveNext())
            {
                GameObject obj2 = UnityEngine.Object.Instantiate<GameObject>(this._obj_contents[0]);
                obj2.transform.SetParent(this._grp_contents);
                obj2.transform.localScale = Vector3.one;
                obj2.SetActive(true);
                grpAchievement component = obj2.GetComponent<grpAchievement>();
                component.achieve_model = it_achieve_model.Current;
                this._achieves.Add(component);
            }
            uiMain.instance.ScrollNextFrame(this._sc_contents, new Vector2(0f, DataHelper.getScrollPosition("achieves", 1f)));
        }

        /// <summary>
        /// Saves the scroll position of the outgoing list tab under its own key before destroying
        /// its rows, so coming back restores where the user was. Called with None, it only clears.
        /// </summary>
        protected void ClearContents()
        {
            switch (this._curr_tab)
            {
                case Content.Achieve:
                    DataHelper.setScrollPosition("achieves", this._sc_contents.normalizedPosition.y);
                    break;

                case Content.Friends:
                    DataHelper.setScrollPosition("gamefriend", this._sc_contents.normalizedPosition.y);
                    break;
            }
            for (int i = 0; i < this._achieves.Count; i++)
            {
                UnityEngine.Object.Destroy(this._achieves[i].gameObject);
            }
            this._achieves.Clear();
            for (int j = 0; j < this._friends.Count; j++)
            {
                UnityEngine.Object.Destroy(this._friends[j].gameObject);
            }
            this._friends.Clear();
            this._grp_profile._group.gameObject.SetActive(false);
            this._sc_contents.gameObject.SetActive(false);
            this._obj_contents[1].SetActive(false);
            // Resetting to None is what lets OnChangeContents accept a rebuild of the same tab
            // afterwards.
            this._curr_tab = Content.None;
        }

        /// <summary>
        /// Shows the second content object and the invite text. Without Facebook login it drops the
        /// cover at once and builds no friend rows. With login the cover stays up until the Graph
        /// callback fails or OnFriendList runs.
        /// </summary>
        protected void CreateFriends()
        {
            this._sc_contents.gameObject.SetActive(true);
            this._grp_profile._group.gameObject.SetActive(false);
            this._obj_contents[1].SetActive(true);
            this._txt_invite_desc.text = StringHelper.GetContentString("invitedesc");
            if (!Facebook.Unity.FB.IsLoggedIn)
            {
                this._ui_changing.MoveOut();
            }
            else
            {
                Facebook.Unity.FB.API("/me/friends/", Facebook.Unity.HttpMethod.GET, new Facebook.Unity.FacebookDelegate<Facebook.Unity.IGraphResult>(this.OnFacebookGameFriends), null);
            }
        }

        /// <summary>
        /// Waits for the end of the frame before bringing in the cover, so the tab's sound and
        /// state changes settle in the current frame first.
        /// </summary>
        protected IEnumerator WaitChangeContents()
        {
            yield return new WaitForEndOfFrame();
            this._ui_changing.MoveIn();
        }

        /// <summary>
        /// Linear search by exact id match; it returns null when the platform list has not loaded
        /// or has no such id.
        /// </summary>
        protected UnityEngine.SocialPlatforms.IAchievement getPlatformAchieve(string id)
        {
            if (this._platform_achieves != null)
            {
                for (int i = 0; i < this._platform_achieves.Length; i++)
                {
                    if (string.Compare(this._platform_achieves[i].id, id) == 0)
                    {
                        return this._platform_achieves[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hides every content template and sub-popup. The templates are only cloned, so the
        /// originals stay inactive.
        /// </summary>
        protected void Start()
        {
            for (int i = 0; i < this._obj_contents.Length; i++)
            {
                this._obj_contents[i].SetActive(false);
            }
            this._ui_changing.MoveOut();
            this._pop_invite.MoveOut();
            this._pop_change_name.MoveOut();
        }

        /// <summary>
        /// Rebuilds the current tab; ClearContents sets _curr_tab to None, so OnChangeContents does
        /// not skip it as unchanged.
        /// </summary>
        protected void OnAchieveAcquire()
        {
            Content currentTab = this._curr_tab;
            this.ClearContents();
            this.OnChangeContents(currentTab);
        }

        /// <summary>
        /// Forces a rebuild of the current tab, so the new alias shows, by clearing _curr_tab
        /// first. It then has ctrlWorld refresh through OnChangeZoom.
        /// </summary>
        protected void OnAliasChanged()
        {
            Content next = this._curr_tab;
            this._curr_tab = Content.None;
            this.OnChangeContents(next);
            ctrlWorld.instance.OnChangeZoom();
        }

        /// <summary>
        /// Ignores a request for the tab already built. Otherwise it locks all tab toggles until
        /// OnTransOut, so a second tap cannot start another change mid-transition.
        /// </summary>
        protected void OnChangeContents(Content next)
        {
            if (next != this._curr_tab)
            {
                for (int i = 0; i < this._tab_contenst.Length; i++)
                {
                    this._tab_contenst[i].interactable = false;
                }
                this._next_tab = next;
                uiMain.instance.PlayUXSound("touch");
                // The new-achievement marker is shown whenever DataHelper reports a cleared
                // achievement, checked on every tab change.
                this._eff_new_achieve.SetActive(MonoSingleton<DataHelper>.instance.hasClearAchieve());
                base.StartCoroutine(this.WaitChangeContents());
            }
        }

        /// <summary>
        /// Runs as the OK handler of the confirm box from OnClickInviteMore.
        /// </summary>
        protected void OnConfirmFaceBook()
        {
            List<string> permissionsList = new List<string> { "public_profile", "user_friends" };
            Facebook.Unity.FB.LogInWithReadPermissions(permissionsList, new Facebook.Unity.FacebookDelegate<Facebook.Unity.ILoginResult>(this.OnFaceBookLogin));
        }

        /// <summary>
        /// Also unregisters on destroy, because the popup may be destroyed while still open,
        /// without MoveOut being called.
        /// </summary>
        protected void OnDestroy()
        {
            MonoSingleton<NetHelper>.instance.RemoveListener(this);
        }

        /// <summary>
        /// Same result checks as the options popup. On success the current tab is also rebuilt, so
        /// the friends tab reloads with Facebook data.
        /// </summary>
        protected void OnFaceBookLogin(Facebook.Unity.IResult result)
        {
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
                uiMain.instance.AdjustPlayerAvatar();
                DataHelper.facebookID = Facebook.Unity.AccessToken.CurrentAccessToken.UserId;
                MonoSingleton<NetHelper>.instance.RequestFacebookUpdate(DataHelper.facebookID);
                Content currentTab = this._curr_tab;
                this.ClearContents();
                this.OnChangeContents(currentTab);
            }
            else
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("failloginfacebook"));
            }
        }

        /// <summary>
        /// A missing or empty response drops the cover and warns. Otherwise the Graph JSON is
        /// parsed with JsonUtility, which only fills public fields of the [Serializable] classes
        /// below.
        /// </summary>
        protected void OnFacebookGameFriends(Facebook.Unity.IGraphResult result)
        {
            if ((result == null) || string.IsNullOrEmpty(result.RawResult))
            {
                this._ui_changing.MoveOut();
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetSystemString("failloginfacebook"));
            }
            else
            {
                FacebookFriends friends = new FacebookFriends();
                friends = JsonUtility.FromJson<FacebookFriends>(result.RawResult);
                string s = string.Empty;
                if (friends.data != null)
                {
                    for (int i = 0; i < friends.data.Count; i++)
                    {
                        // Only friends that DataHelper does not already know are sent, as
                        // comma-separated ids. For ids 11, 22 and 33 with 22 known, the list is
                        // 11,33. The request is sent even when the list is empty.
                        if (MonoSingleton<DataHelper>.instance.findFriend(friends.data[i].id) == null)
                        {
                            if (s.Length > 0)
                            {
                                s = s + ",";
                            }
                            s = s + friends.data[i].id;
                        }
                    }
                }
                MonoSingleton<NetHelper>.instance.RequestFriendUpdate(s, string.Empty);
            }
        }

        /// <summary>
        /// Builds one row per known friend from the third template, drops the cover, and restores
        /// the friends scroll position.
        /// </summary>
        protected void OnFriendList()
        {
            this._ui_changing.MoveOut();
            Dictionary<string, FriendBean>.ValueCollection.Enumerator enumerator = MonoSingleton<DataHelper>.instance.getFriends();
            while (enumerator.MoveNext())
            {
                GameObject obj2 = UnityEngine.Object.Instantiate<GameObject>(this._obj_contents[2]);
                obj2.transform.SetParent(this._grp_contents);
                obj2.transform.localScale = Vector3.one;
                obj2.SetActive(true);
                grpGameFriend component = obj2.GetComponent<grpGameFriend>();
                component.friend_bean = enumerator.Current;
                this._friends.Add(component);
            }
            uiMain.instance.ScrollNextFrame(this._sc_contents, new Vector2(0f, DataHelper.getScrollPosition("gamefriend", 1f)));
        }

        /// <summary>
        /// Stores the platform list, then pushes progress right away; the rows from CreateAchieves
        /// may already be built by then.
        /// </summary>
        protected void OnLoadPlatformAchieves(UnityEngine.SocialPlatforms.IAchievement[] achieves)
        {
            this._platform_achieves = achieves;
            this.AdjustPlatformAchieves();
        }

        /// <summary>
        /// Reacts only to the cover finishing its move in. This is the point where the old tab is
        /// cleared and _next_tab becomes current.
        /// </summary>
        protected void OnTransIn(uiTransBase ui_in)
        {
            if (this._ui_changing == ui_in)
            {
                this.ClearContents();
                this._curr_tab = this._next_tab;
                switch (this._curr_tab)
                {
                    case Content.Profile:
                        this.AdjustProfile();
                        break;

                    case Content.Achieve:
                        // Platform achievements are loaded or synced only when both the stored
                        // flag and the Social local user say signed in. The local rows are built
                        // either way.
                        if (DataHelper.googleAuthed && Social.localUser.authenticated)
                        {
                            if (this._platform_achieves == null)
                            {
                                Social.Active.LoadAchievements(new Action<UnityEngine.SocialPlatforms.IAchievement[]>(this.OnLoadPlatformAchieves));
                            }
                            else
                            {
                                this.AdjustPlatformAchieves();
                            }
                        }
                        this.CreateAchieves();
                        break;

                    case Content.Friends:
                        this.CreateFriends();
                        break;
                }
            }
        }

        /// <summary>
        /// The cover leaving is the signal that the new tab is built, so the tab toggles are turned
        /// back on only here.
        /// </summary>
        protected void OnTransOut(uiTransBase ui_out)
        {
            if (this._ui_changing == ui_out)
            {
                for (int i = 0; i < this._tab_contenst.Length; i++)
                {
                    this._tab_contenst[i].interactable = true;
                }
            }
        }

        /// <summary>
        /// Needs both the stored Google flag and a live Social local user; otherwise it shows a
        /// warning instead of the platform UI. The leaderboard handler works the same way.
        /// </summary>
        public void OnClickAchievement()
        {
            if (!DataHelper.googleAuthed || !Social.localUser.authenticated)
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("needgoogleauth"));
            }
            else
            {
                Social.ShowAchievementsUI();
            }
        }

        /// <summary>
        /// The trimmed input is compared with the saved greeting, or with the default when none is
        /// saved. A blank input restores that text and warns; an unchanged greeting sends nothing.
        /// </summary>
        public void OnClickApplyHello()
        {
            string hello_msg = MonoSingleton<DataHelper>.instance.hello_msg;
            if (hello_msg.Length <= 0)
            {
                hello_msg = string.Format(StringHelper.GetContentString("defaulthello"), DataHelper.playerAlias);
            }
            string s = this._grp_profile._input_hello.text;
            s = s.Trim();
            if (s.Length <= 0)
            {
                this._grp_profile._input_hello.text = hello_msg;
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("needhello"));
            }
            else if (hello_msg.CompareTo(s) != 0)
            {
                // Stored locally first, then sent to the server.
                MonoSingleton<DataHelper>.instance.hello_msg = s;
                MonoSingleton<NetHelper>.instance.RequestSearchMapSetHello(s);
            }
        }

        public void OnClickChangeName()
        {
            this._input_name.text = DataHelper.playerAlias;
            this._pop_change_name.MoveIn();
        }

        /// <summary>
        /// Without Facebook login it asks for confirmation and logs in on OK; with login it opens
        /// the mobile app invite.
        /// </summary>
        public void OnClickInviteMore()
        {
            if (!Facebook.Unity.FB.IsLoggedIn)
            {
                uiMain.instance.pop_okcancel.OnOKHandler = new Action(this.OnConfirmFaceBook);
                uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("needfacebook"), 3, Goods.None, 0, Goods.None, 0, Goods.None, 0);
            }
            else
            {
                Facebook.Unity.FB.Mobile.AppInvite(new Uri("https://fb.me/APP_LINK_ID"), new Uri("http://docs.game.example:28080/InviteTitle.png"), null);
            }
        }

        public void OnClickLeaderBoard()
        {
            if (!DataHelper.googleAuthed || !Social.localUser.authenticated)
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("needgoogleauth"));
            }
            else
            {
                Social.ShowLeaderboardUI();
            }
        }

        /// <summary>
        /// Registers for server data, then reopens the tab kept by MoveOut, or Profile the first
        /// time. _curr_tab is cleared so the reopen is not skipped as unchanged.
        /// </summary>
        public override bool MoveIn()
        {
            base.MoveIn();
            MonoSingleton<NetHelper>.instance.AddDataListener(this);
            Content currentTab = this._curr_tab;
            this._curr_tab = Content.None;
            if (currentTab == Content.None)
            {
                currentTab = Content.Profile;
            }
            this.OnChangeContents(currentTab);
            this._pop_invite.MoveOut();
            return true;
        }

        /// <summary>
        /// Unregisters first, so no data lands on a closing popup. ClearContents saves the scroll
        /// position and frees the rows, and _curr_tab is then put back so the next MoveIn reopens
        /// the same tab.
        /// </summary>
        public override bool MoveOut()
        {
            MonoSingleton<NetHelper>.instance.RemoveListener(this);
            Content currentTab = this._curr_tab;
            this.ClearContents();
            this._curr_tab = currentTab;
            this._pop_invite.MoveOut();
            return base.MoveOut();
        }

        public void OnConfirmChangeName()
        {
            // An ordinal compare, so a change in case alone still counts as a rename. A blank name
            // is not taken.
            if (this._input_name.text.Trim().Length > 0 && DataHelper.playerAlias.CompareTo(this._input_name.text) != 0)
            {
                // The alias is set locally before the server request, so the rest of the game sees
                // the new name at once.
                DataHelper.playerAlias = this._input_name.text;
                MonoSingleton<NetHelper>.instance.RequestAliasUpdate(DataHelper.playerAlias);
            }
            this._pop_change_name.MoveOut();
        }

        /// <summary>
        /// Toggle order must match Content: index 0 is Profile, 1 is Achieve and 2 is Friends. The
        /// first toggle that is on decides.
        /// </summary>
        public void OnContentsToggle()
        {
            for (int i = 0; i < this._tab_contenst.Length; i++)
            {
                if (this._tab_contenst[i].isOn)
                {
                    this.OnChangeContents((Content) i);
                    break;
                }
            }
        }

        /// <summary>
        /// Field names match the keys in the Graph friends JSON, since JsonUtility maps by field
        /// name.
        /// </summary>
        [Serializable]
        protected class FacebookFriendData
        {
            public string name;
            public string id;
        }

        [Serializable]
        protected class FacebookFriends
        {
            public List<popProfile.FacebookFriendData> data;
        }

        /// <summary>
        /// Serializable so its references can be assigned in the Inspector as one nested group.
        /// </summary>
        [Serializable]
        protected class grpProfile
        {
            public GameObject _group;
            public Image _img_portrait;
            public Text _txt_customer_name;
            public Text _txt_customer_code;
            public Text _txt_cur_rank_point;
            public Text _txt_best_rank_point;
            public InputField _input_hello;
        }

        /// <summary>
        /// None is -1, outside the toggle index range, so it never matches a tab from
        /// OnContentsToggle.
        /// </summary>
        public enum Content
        {
            None = -1,
            Profile = 0,
            Achieve = 1,
            Friends = 2
        }

        public enum EntryType
        {
            Achieve = 0,
            Invite = 1,
            Friend = 2
        }
    }
}
