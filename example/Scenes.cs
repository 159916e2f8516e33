using System;
using game;
using misc;
using ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace example
{
	/// <summary>
	/// The scene set-up: the root objects of "Login" and "Main", and only what the engine
	/// stand-in cannot infer when it wires their serialized fields (array lengths, the entry
	/// component a template carries, what starts inactive).
	/// </summary>
	public static class Scenes
	{
		public static void Register()
		{
			Host.RegisterScene("Login", BuildLogin);
			Host.RegisterScene("Main", BuildMain);
		}

		static void BuildLogin()
		{
			var login = UIRoot("uiLogin").AddComponent<uiLogin>();
			Host.Wire(login.gameObject);
			// The sign-in buttons move in and out and carry their Button (OnClickGuest disables it).
			foreach (var name in new[] { "_btn_facebook", "_btn_google", "_btn_guest" })
				Host.Get<uiTransBase>(login, name).gameObject.AddComponent<Button>();
			// The pop-ups' texts sit in their pop-ups, which hide them.
			Under(login, "_pop_notice", "_sc_notice", "_txt_notice");
			Under(login, "_pop_under_attack", "_txt_under_attack", "_txt_under_attack_time");
			Under(login, "_pop_reload", "_txt_reload");
			Under(login, "_pop_lowversion", "_txt_lowversion");
			OkCancel(Host.Get<popOKCancel>(login, "_pop_okcancel"));
		}

		static void BuildMain()
		{
			// The world: the map control, ctrlWorld with the battle grid on its battle base, the
			// world camera, the prefab pool and the event system.
			var map = new GameObject("OnlineMaps");
			map.AddComponent<OnlineMaps>();
			map.AddComponent<OnlineMapsTileSetControl>();
			var world = new GameObject("ctrlWorld").AddComponent<ctrlWorld>();
			var battle_base = Child(world.gameObject, "_tr_battle_base");
			Child(battle_base, "Field").AddComponent<Field>();
			var cam = new GameObject("WorldCamera");
			cam.AddComponent<Camera>();
			Child(cam, "_collider").AddComponent<BoxCollider>();
			var game_cam = cam.AddComponent<uiGameCamera>();
			Host.Set(world, "_cam_world", game_cam);
			Host.Set(game_cam, "_tr_battle_base", battle_base.transform);
			// The map view: the camera looks straight down on the map's centre (north up), so a touch
			// at the screen's centre falls on what lies at the map's centre.
			cam.transform.position = new Vector3(0, 600, 0);
			cam.transform.rotation = Quaternion.Euler(90, 0, 0);
			Host.Wire(world.gameObject);
			var normal = Host.Get<Transform>(world, "_tr_cam_world_normal");
			normal.position = cam.transform.position;
			normal.rotation = cam.transform.rotation;
			new GameObject("PrefabCacher").AddComponent<PrefabCacher>();
			new GameObject("EventSystem").AddComponent<EventSystem>();

			// The battle screen: its troop buttons, the result's used troops, three stars.
			var battle = UIRoot("uiBattle").AddComponent<uiBattle>();
			Host.Wire(battle.gameObject);
			Template<grpBattleTroopEntry>(battle, "_obj_units");
			Template<grpUsedTroopEntry>(Host.Get<object>(battle, "_grp_result"), "_obj_unit");
			Size(Host.Get<object>(battle, "_grp_rate"), "_img_backs", 3);
			Size(Host.Get<object>(battle, "_grp_rate"), "_img_stars", 3);
			// The start, result and ally pop-ups hold the texts and lists of their groups.
			foreach (var name in new[] { "_grp_start", "_grp_result", "_ally_left", "_ally_right" })
			{
				var pop = Host.Get<uiTransBase>(Host.Get<object>(battle, name), "_pop").transform;
				for (var group = pop.parent; group.childCount > 1; )
					group.GetChild(group.GetChild(0) == pop ? 1 : 0).SetParent(pop, false);
			}
			// The rank points on offer sit in their group, which an NPC battle hides.
			var plunder = Host.Get<object>(battle, "_grp_plunder");
			Under(plunder, "_grp_rank", "_txt_rank");

			// uiMain: its pop-ups, its lists' row templates and the pop-ups' own templates.
			var main = UIRoot("uiMain").AddComponent<uiMain>();
			Host.Wire(main.gameObject);
			Template<grpBuildingEntry>(main, "_obj_building");
			var academy = Wired(Template<grpAcademyEntry>(main, "_obj_academy"));
			Template<grpTrainingEntry>(academy, "_obj_train");
			Under(academy, "_btn_endnow", "_txt_endnow");
			Template<grpCampEntry>(main, "_obj_camp");
			Template<grpProduceEntry>(main, "_obj_produce");
			Template<grpStorageEntry>(main, "_obj_storage");
			TowerRow(main, "_obj_tower");
			Template<grpTroopEntry>(main, "_obj_troop");
			Template<grpAllyEntry>(main, "_obj_ally");
			Template<grpPlunderEntry>(main, "_obj_plunder");
			Template<grpShopItem>(main, "_obj_shop_item");
			Template<grpShopBuilding>(main, "_obj_shop_building");

			OkCancel(Host.Get<popOKCancel>(main, "_pop_okcancel"));
			var building = Host.Get<popBuilding>(main, "_pop_building");
			Size(building, "_grp_descs", 2);
			Size(building, "_grp_needs", 2);
			IconAndText(Host.Get<GameObject>(Host.Get<object>(building, "_grp_unlock"), "_obj_unlock"));
			Host.Wire(building.gameObject);
			// Each group's parts sit in its group object, the description rows in _grp_desc, the finish-now price on its button, which hide them.
			Under(Host.Get<popBuilding.grpWarning>(building, "_grp_warn"), "_group", "_txt_warning");
			Under(Host.Get<popBuilding.grpUnlock>(building, "_grp_unlock"), "_group", "_scr_unlocks", "_tr_view", "_obj_unlock");
			foreach (var desc in Host.Get<popBuilding.grpOneDesc[]>(building, "_grp_descs"))
			{
				Under(desc, "_group", "_txt_name", "_txt_value");
				desc._group.transform.parent.SetParent(Host.Get<GameObject>(building, "_grp_desc").transform, false);
			}
			foreach (var need in Host.Get<popBuilding.grpNeed[]>(building, "_grp_needs"))
				Under(need, "_group", "_icn_goods", "_txt_value");
			Under(building, "_btn_now", "_txt_now_price");
			var training = Host.Get<popTraining>(main, "_pop_training");
			Template<grpTrainingEntry>(training, "_obj_train");
			var unit = Wired(Template<grpUnitEntry>(training, "_obj_unit"));
			Under(Host.Get<object>(unit, "_grp_need1"), "_group", "_icn_goods", "_txt_value");
			Under(Host.Get<object>(unit, "_grp_need2"), "_group", "_icn_goods", "_txt_value");
			Under(training, "_btn_endnow", "_txt_endnow");
			var troops_info = Host.Get<popTroopsInfo>(main, "_pop_troops_info");
			Under(troops_info, "_grp_buy1", "_icn_buy1_type", "_icn_buy1_value");
			Under(troops_info, "_grp_buy2", "_icn_buy2_type", "_icn_buy2_value");
			var deploy = Host.Get<popDeployTower>(main, "_pop_deploy_tower");
			Size(deploy, "_slots", 6);
			TowerRow(deploy, "_obj_towers");
			Template<grpSendUnit>(Host.Get<popSendTroops>(main, "_pop_send_troops"), "_obj_unit");
			IconAndText(Host.Get<GameObject>(Host.Get<popComplete>(main, "_pop_complete"), "_obj_unlock"));
			var mail = Host.Get<popMail>(main, "_pop_mail");
			Size(mail, "_tab_contenst", 3);
			Size(mail, "_obj_contents", 2);
			Host.Wire(mail.gameObject);
			var contents = Host.Get<GameObject[]>(mail, "_obj_contents");
			contents[0].AddComponent<grpNewsEntry>();
			var log = Wired(contents[1].AddComponent<grpPlunderLogEntry>());
			Size(log, "_stars", 3);
			IconAndText(Host.Get<GameObject>(log, "_obj_units"));
			Tabs(Host.Get<Toggle[]>(mail, "_tab_contenst"), mail.OnContentsToggle);

			// The pop-ups only HUD buttons open: popProfile and popOption start hidden.
			var profile = Wired(Child(main.gameObject, "popProfile").AddComponent<popProfile>());
			Size(profile, "_tab_contenst", 3);
			Size(profile, "_obj_contents", 3);
			Host.Wire(profile.gameObject);
			var profile_contents = Host.Get<GameObject[]>(profile, "_obj_contents");
			profile_contents[0].AddComponent<grpAchievement>();
			profile_contents[2].AddComponent<grpGameFriend>();
			Tabs(Host.Get<Toggle[]>(profile, "_tab_contenst"), profile.OnContentsToggle);
			// The profile tab's portrait, texts and greeting sit in its group, which the other tabs hide.
			Under(Host.Get<object>(profile, "_grp_profile"), "_group", "_img_portrait", "_txt_customer_name", "_txt_customer_code", "_txt_cur_rank_point", "_txt_best_rank_point", "_input_hello");
			profile.gameObject.SetActive(false);
			var option = Child(main.gameObject, "popOption").AddComponent<popOption>();
			// The language toggles sit in the language sub-pop-up.
			var language_pop = Child(option.gameObject, "_pop_language").AddComponent<uiTransBase>();
			var languages = Child(language_pop.gameObject, "_toggle_language");
			Host.Set(option, "_pop_language", language_pop);
			Host.Set(option, "_toggle_language", languages.AddComponent<ToggleGroup>());
			Host.Wire(option.gameObject);
			LanguageToggle(languages, Language.ENGLISH, "lang_en");
			LanguageToggle(languages, Language.KOREAN, "lang_ko");
			Host.Get<Slider>(option, "_sld_bgm").onValueChanged.AddListener(v => option.OnChangeBGMValue());
			Host.Get<Slider>(option, "_sld_fx").onValueChanged.AddListener(v => option.OnChangeFXValue());
			option.gameObject.SetActive(false);

			// The HUD buttons that open the hidden pop-ups and list panels.
			var hud = Child(main.gameObject, "hud");
			HudButton(hud, "btn_buildings", Host.Get<uiTransBase>(main, "_grp_buildings"));
			HudButton(hud, "btn_troops", Host.Get<uiTransBase>(main, "_grp_troops"));
			HudButton(hud, "btn_mail", mail);
			HudButton(hud, "btn_profile", profile);
			HudButton(hud, "btn_option", option);

			// Every star icon shows up to three stars.
			foreach (var root in new Component[] { battle, main })
			{
				Host.Wire(root.gameObject);
				foreach (var stars in root.gameObject.GetComponentsInChildren<icnStars>(true))
					for (int i = 0; i < 3; i++)
						Child(stars.gameObject, "star" + i).AddComponent<Image>();
			}
		}

		/// <summary>
		/// A UI root: it and the objects under it carry a RectTransform, as on a Canvas.
		/// </summary>
		static GameObject UIRoot(string name)
		{
			var go = new GameObject(name);
			go.AddComponent<RectTransform>();
			return go;
		}

		static GameObject Child(GameObject parent, string name)
		{
			var go = new GameObject(name);
			if (parent.transform is RectTransform)
				go.AddComponent<RectTransform>();
			go.transform.SetParent(parent.transform, false);
			return go;
		}

		/// <summary>
		/// The entry component a template object (a GameObject field) carries.
		/// </summary>
		static T Template<T>(object owner, string field) where T : Component
		{
			return Host.Get<GameObject>(owner, field).AddComponent<T>();
		}

		static T Wired<T>(T c) where T : Component
		{
			Host.Wire(c.gameObject);
			return c;
		}

		/// <summary>
		/// An array field of that length; the wiring fills its entries.
		/// </summary>
		static void Size(object owner, string field, int length)
		{
			Host.Set(owner, field, Array.CreateInstance(Host.Get<Array>(owner, field).GetType().GetElementType(), length));
		}

		/// <summary>
		/// A template read through GetComponent(s)InChildren: an icon Image named "imgIcon" and a Text.
		/// </summary>
		static void IconAndText(GameObject template)
		{
			Child(template, "imgIcon").AddComponent<Image>();
			Child(template, "txtValue").AddComponent<Text>();
		}

		static void LanguageToggle(GameObject group, Language language, string key)
		{
			var toggle = Wired(Child(group, key).AddComponent<uiLanguageToggle>());
			Host.Set(toggle, "_language", language);
			toggle.group = group.GetComponent<ToggleGroup>();
			Host.Get<Text>(toggle, "_txt_lang").text = key;
		}

		/// <summary>
		/// Tab toggles in one group, the first on: a tap turning one on turns the others off and
		/// tells the pop-up (its OnContentsToggle).
		/// </summary>
		static void Tabs(Toggle[] tabs, Action changed)
		{
			tabs[0].isOn = true;
			foreach (var tab in tabs)
			{
				var on = tab;
				on.onValueChanged.AddListener(value =>
				{
					if (!value)
						return;
					foreach (var other in tabs)
						if (other != on)
							other.isOn = false;
					changed();
				});
			}
		}

		/// <summary>
		/// A tower row template: six slot images, its bar and timer in its progress group, which hides them.
		/// </summary>
		static void TowerRow(object owner, string field)
		{
			var tower = Wired(Template<grpTowerEntry>(owner, field));
			Size(tower, "_img_slots", 6);
			Under(tower, "_grp_progress", "_sld_progress", "_txt_progress");
		}

		/// <summary>
		/// Parts shown on a pop-up, button or group object sit under it, so they hide with it.
		/// </summary>
		static void Under(object owner, string group, params string[] parts)
		{
			var parent = TransformOf(Host.Get<object>(owner, group));
			foreach (var part in parts)
				TransformOf(Host.Get<object>(owner, part)).SetParent(parent, false);
		}

		static Transform TransformOf(object go_or_component)
		{
			return go_or_component is GameObject go ? go.transform : ((Component)go_or_component).transform;
		}

		static void HudButton(GameObject hud, string name, uiTransBase target)
		{
			Child(hud, name).AddComponent<Button>().onClick.AddListener(() => target.MoveIn());
		}

		/// <summary>
		/// popOKCancel shows up to three goods rows.
		/// </summary>
		static void OkCancel(popOKCancel pop)
		{
			Host.Set(pop, "_grp_goods", new popOKCancel.grpGoods[3]);
			Host.Wire(pop.gameObject);
			// A goods row's icon and value sit in its group, which Show hides for no goods.
			foreach (var goods in Host.Get<popOKCancel.grpGoods[]>(pop, "_grp_goods"))
				Under(goods, "_group", "_icn_goods", "_txt_value");
		}
	}
}
