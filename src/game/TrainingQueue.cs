/*
 * Models unit training on the client, one queue per building. AddQueue checks the building state,
 * unit requirements and cost, and extends the building bean's queue at once. It also records a
 * pending request, and SendNow sends all pending requests in one batch, either on demand or every
 * SEND_INTERVAL seconds from FixedUpdate. FixedUpdate counts down each idle building's head entry,
 * moves finished units into _units and recalculates loads. CalculateUnitLoads derives occupancy
 * and camp capacity from _units, _map and the camp buildings. OnChangeBuilding adds unsent
 * requests back onto a tracked building's queue.
 */
using misc;
using System;
using System.Linq;
using System.Collections.Generic;
using ui;
using UnityEngine;

namespace game
{
	public class TrainingQueue : MonoSingleton<TrainingQueue>
	{

		#region Consts
		/// <summary>
		/// AddQueue refuses only a new distinct entry once a queue holds this many; adding more of
		/// the same tid as the last entry is not limited.
		/// </summary>
		public const int MAX_ENTRY_PER_BUILDING = 5;
		/// <summary>
		/// Seconds between automatic SendNow calls; every SendNow resets the countdown to this
		/// value.
		/// </summary>
		public const float SEND_INTERVAL = 2f;
		#endregion Consts

		#region Protected Variables
		
		/// <summary>
		/// Countdown to the next automatic send, reduced by real time in FixedUpdate.
		/// </summary>
		protected float _state_time;
		/// <summary>
		/// Uses realtimeSinceStartup, so the measured delta ignores Time.timeScale.
		/// </summary>
		protected float _last_real_time;
		/// <summary>
		/// Capacity used by trained units only; _whole_unit_count also adds queued units, and
		/// _unit_capacity sums usable camps.
		/// </summary>
		protected int _unit_occupied;
		protected int _unit_capacity;
		protected int _whole_unit_count;

		/// <summary>
		/// A request not yet sent; AddQueue merges consecutive additions of the same tid into one.
		/// </summary>
		protected class ReqEntry
		{
			public int tid;      // Unit tid,not base.
			public int count;

		}

		/// <summary>
		/// Pairs a building bean, whose queue is the visible training queue, with the requests
		/// gathered since the last SendNow.
		/// </summary>
		protected class QueueEntry
		{
			public BuildingBean _building_bean;
			public List<ReqEntry> _requests = new List<ReqEntry>();
		}

		protected Dictionary<int,QueueEntry> _map = new Dictionary<int,QueueEntry>();
		protected Dictionary<int,UnitBean> _units = new Dictionary<int, UnitBean>();
		#endregion Protected Variables

		#region Properties

		public Action OnQueueChanged {get;set;}
		public Action OnUnitChanged {get;set;}

		public int unit_occupied
		{
			get
			{
				return _unit_occupied;
			}
		}
		public int unit_capacity
		{
			get
			{
				return _unit_capacity;
			}
		}

		public int whole_unit_count
		{
			get
			{
				return _whole_unit_count;
			}
		}
		#endregion Properties
		#region Public functions

		public void Initialize()
		{
			_last_real_time = Time.realtimeSinceStartup;
			_state_time = 0f;
			_unit_occupied = 0;
			_unit_capacity = 0;
			_map = new Dictionary<int, QueueEntry>();
			_units = new Dictionary<int, UnitBean>();

			OnQueueChanged = null;
			OnUnitChanged = null;
		}

		/// <summary>
		/// Replaces any existing entry for the bid, so its unsent requests are dropped.
		/// </summary>
		public void AddBuilding(BuildingBean building)
		{
			QueueEntry q = new QueueEntry();

			q._building_bean = building;

			_map[building.bid] = q;
		}

		public List<UnitBean> units
		{
			set
			{
				// With a duplicate utid in value, the later bean wins.
				_units.Clear();

				for (int i = 0; i < value.Count;++i)
				{
					_units[value[i].utid] = value[i];
				}

				CalculateUnitLoads();
			}
		}

		public System.Collections.Generic.IEnumerator<UnitBean> it_unit
		{
			get
			{
				// Yields only units with a positive count, ordered by utid; each get builds a new
				// enumerator.
				return _units.Values.Where(bean => bean.ucount > 0).OrderBy(bean => bean.utid).GetEnumerator();
			}
		}

		public UnitBean findUnit(int tid)
		{
			if (_units.ContainsKey(tid))
			{
				return _units[tid];
			}
			return null;
		}

		/// <summary>
		/// True when the camps are full or the head unit would not fit. For example, with capacity
		/// 20, occupied 18 and a head unit of capacity 3, 18+3 = 21 &gt; 20 gives true.
		/// </summary>
		public bool isOver(int bid)
		{
			if (_unit_occupied >= _unit_capacity)
			{
				return true;
			}

			if (!_map.ContainsKey(bid))
				return false;

			QueueEntry h = _map[bid];

			if (h._building_bean.queue.Count <= 0)
				return false;

			TrainingEntry t = h._building_bean.queue[0];

			int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(t.tid);
			UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

			if (_unit_occupied + m.capacity > _unit_capacity)
			{
				return true;
			}
			return false;
		}

		// In our queue or troops
		public bool isOver()
		{
			// Counts queued units too, so occupied 10 plus 10 queued against capacity 20 is
			// already over.
			if (_whole_unit_count >= _unit_capacity)
			{
				return true;
			}
			return false;
		}

		public void OnChangeUnit(List<UnitBean> changed)
		{
			for (int i = 0; i < changed.Count; ++i)
			{
				// Known units are updated in place; unknown ones are inserted as given.
				UnitBean ub = findUnit(changed[i].utid);
				if (ub == null)
				{
					_units[changed[i].utid] = changed[i];
				}
				else
				{
					ub.ucount = changed[i].ucount;
				}
			}
			CalculateUnitLoads();

			if (OnUnitChanged != null)
				OnUnitChanged();
		}

		public void OnChangeBuilding(BuildingBean bean)
		{
			// Works on the bean stored in _map, not the argument, and appends each unsent request,
			// merging it with the last entry when the tids match, as AddQueue does.
			if (_map.ContainsKey(bean.bid))
			{
				QueueEntry e = _map[bean.bid];
				for (int i = 0; i < e._requests.Count; ++i)
				{
					ReqEntry r = e._requests[i];
					TrainingEntry ts = null;
					if (e._building_bean.queue.Count > 0)
					{
						ts = e._building_bean.queue[e._building_bean.queue.Count - 1];
					}

					if (ts == null || ts.tid != r.tid)
					{
						int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(r.tid);
						UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

						// An empty queue starts its timer at the full training time of the first
						// unit.
						if (ts == null)
							e._building_bean.bstatetime = m.needtime;

						TrainingEntry t = new TrainingEntry();
						t.tid = r.tid;
						t.count = r.count;

						e._building_bean.queue.Add(t);
					}
					else
					{
						ts.count += r.count;
					}
				}
				if (OnQueueChanged != null)
					OnQueueChanged();
				return;
			}

			// An untracked camp only changes capacity, so loads are recalculated.
			if (bean.btype == (int)BuildType.Camp)
			{
				CalculateUnitLoads();
				if (OnUnitChanged != null)
					OnUnitChanged();
			}
		}

		/// <summary>
		/// Sums the time for the units that fit in free capacity. For the head entry it counts its
		/// remaining bstatetime plus needtime for each further unit. Example: free 10, head
		/// capacity 2, count 3, needtime 5, bstatetime 2 gives (3-1)*5+2 = 12. That leaves 4 free,
		/// so a next entry of capacity 5 stops the loop.
		/// </summary>
		public float CalculateMaxRemainTime(int bid)
		{
			if (!_map.ContainsKey(bid))
				return 0f;

			QueueEntry h = _map[bid];

			int max_unit_count = _unit_capacity - _unit_occupied;
			float sum = 0f;
			for (int j = 0; j < h._building_bean.queue.Count; ++j)
			{
				TrainingEntry t = h._building_bean.queue[j];

				int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(t.tid);
				UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

				int max_train_count = max_unit_count / m.capacity;
				if (max_train_count <= 0)
					break;

				int use_count = t.count;
				if (max_train_count < use_count)
					use_count = max_train_count;

				if (j == 0)
				{
					sum += (use_count - 1) * m.needtime;
					sum += h._building_bean.bstatetime;
				}
				else
				{
					sum += use_count * m.needtime;
				}
				max_unit_count -= use_count * m.capacity;
			}
			return sum;
		}

		#endregion Public functions
		#region Protected functions

		public void CalculateUnitLoads()
		{
			_whole_unit_count = 0;
			_unit_occupied = 0;

			var unit = _units.GetEnumerator();
			while(unit.MoveNext())
			{
				int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(unit.Current.Value.utid);
				UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

				_unit_occupied += (m.capacity * unit.Current.Value.ucount);
				_whole_unit_count += (m.capacity * unit.Current.Value.ucount);
			}

			// Queued units count only toward the whole count, not toward occupancy.
			var _its = _map.GetEnumerator();
			while(_its.MoveNext())
			{
				QueueEntry e = _its.Current.Value;
				for (int j = 0;j < e._building_bean.queue.Count;++j)
				{
					int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(e._building_bean.queue[j].tid);
					UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

					_whole_unit_count += (e._building_bean.queue[j].count * m.capacity);
				}
			}

			_unit_capacity = 0;

			var it = MonoSingleton<DataHelper>.instance.findBuildingType(BuildType.Camp);
			List<BuildingBean> list = new List<BuildingBean>();
			while (it.MoveNext())
			{
				// Every camp's load is reset; camps in the Unlocked or Building state add no
				// capacity and get no load.
				it.Current.load = 0;
				it.Current.capacity = MonoSingleton<DataHelper>.instance.getCampModel(MonoSingleton<DataHelper>.instance.getBuildingModel(it.Current.btid).functiontid).capacity;

				switch ((BuildState)it.Current.bstate)
				{
				case BuildState.Unlocked:
				case BuildState.Building:
					break;
				default:
					_unit_capacity += it.Current.capacity;
					list.Add(it.Current);
					break;		
				}
			}

			// Spreads occupancy evenly over usable camps. Full camps are dropped and their
			// overflow goes back to remain. Example: occupied 25, camps of 10 and 20: div 12,
			// remain 1; camp 1 caps at 10 and returns 2; remain 3 then all goes to camp 2, which
			// ends at 15.
			int remain = _unit_occupied;
			while (list.Count > 0 && remain > 0)
			{
				int div = remain / list.Count;
				if (div <= 0)
				{
					// When fewer units remain than camps, the last camp is dropped until the split
					// works. Units beyond total capacity stay unassigned once the list empties.
					list.RemoveAt(list.Count - 1);
					continue;
				}

				remain -= div * list.Count;
				for (int i = 0; i < list.Count; ++i)
				{
					list[i].load += div;
					if (list[i].capacity <= list[i].load)
					{
						remain += list[i].load - list[i].capacity;
						list[i].load = list[i].capacity;
						list.RemoveAt(i);
						--i;
					}
				}
			}
		}

		// Remove entry from queue
		public void DelQueue(int bid, TrainingEntry entry, int count)
		{
			// Pending additions are sent before the cancel request.
			SendNow ();

			if (entry == null || !_map.ContainsKey (bid))
				return;
			
			QueueEntry q = _map [bid];

			int index = -1;
			for (int i = 0; i < q._building_bean.queue.Count; ++i)
			{
				// The entry is matched by reference; if it is not in the queue, nothing is sent.
				// The local queue itself is left unchanged here.
				if (q._building_bean.queue [i] == entry)
				{
					index = i;
					break;
				}
			}

			if (index == -1)
				return;

			int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID (entry.tid);
			UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

			_whole_unit_count -= m.capacity * count;

			NetHelper.instance.RequestTroopsTrainCancel(bid,index,entry.tid, count);
		}

		// tid:  base unit id
		public void AddQueue(BuildingBean building, int base_tid, int count)
		{
			// check if it is idle
			if (building.bstate != 0)
			{
				// Failure paths still flush the pending requests.
				uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString ("neednormalbuildstate"));

				SendNow ();

				return;
			}

			if (!MonoSingleton<DataHelper>.instance.checkAvailableTroos(MonoSingleton<DataHelper>.instance.getBuildingModel(building.btid),base_tid))
			{
				uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString ("lowacademylevel"));

				SendNow ();

				return;
			}

			uiMain.instance.PlayUXSound ("trainunit");

			int true_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID (base_tid);
			UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (true_tid);

			// Both cost slots are multiplied by count, and both must be affordable before anything
			// changes.
			Goods[] goods_type = new Goods[]{(Goods)m.buy1type,(Goods)m.buy2type};
			int[] goods_value = new int[]{m.buy1value * count,m.buy2value * count};

			for (int k = 0; k < 2;++k)
			{
				if (!MonoSingleton<DataHelper>.instance.checkBuyType(goods_type[k],goods_value[k]))
				{
					switch (goods_type[k])
					{
					case Goods.Gold:
					case Goods.Food:
					case Goods.Tactic:
						uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoResourceShop;
						uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("goresshopconfirm"), 3, Goods.None, 0, Goods.None, 0, Goods.None, 0);
						break;
					case Goods.Cash:
						uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoCashShop;
						uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("goresshopconfirm"), 3, Goods.None, 0, Goods.None, 0, Goods.None, 0);
						break;
					default:
						uiMain.instance.ui_warning.AddMessage(StringHelper.MakeNeedResourceMessage(goods_type[k]));
						break;
					}

					// Stops at the first unaffordable cost, after showing the matching shop popup
					// or warning.
					return;
				}
			}

			// add queue
			QueueEntry q = null;
			if (_map.ContainsKey (building.bid)) {
				q = _map [building.bid];
			}

			if (q == null) {
				q = new QueueEntry ();
				q._building_bean = building;
				
				_map [building.bid] = q;
			}

			TrainingEntry t = null;
			if (q._building_bean.queue.Count > 0) {
				t = q._building_bean.queue [q._building_bean.queue.Count - 1];
			}

			// A new entry is made only when the tid differs from the last entry; otherwise the
			// count is added to that entry.
			if (t == null || t.tid != base_tid) {

				if (q._building_bean.queue.Count >= MAX_ENTRY_PER_BUILDING)
				{
					uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString ("maxtrainqueue"));
					return;
				}

				if (t == null)
					q._building_bean.bstatetime = m.needtime;

				t = new TrainingEntry ();
				t.tid = base_tid;
				t.count = count;

				q._building_bean.queue.Add (t);

				ReqEntry r = new ReqEntry();
				r.tid = base_tid;
				r.count = count;

				q._requests.Add(r);

				// A new entry is sent at once; a merged addition waits for the timer or the next
				// flush.
				SendNow ();

			} else {
				t.count += count;

				ReqEntry r = null;
				// Merges with the last pending request of the same tid; otherwise adds a fresh
				// request starting at 0.
				if (q._requests.Count > 0 && q._requests [q._requests.Count -1].tid == base_tid)
				{
					r = q._requests [q._requests.Count -1];
				}
				else
				{
					r = new ReqEntry();
					r.tid = base_tid;
					r.count = 0;
					q._requests.Add (r);
				}

				r.count += count;
			}
			_whole_unit_count += (m.capacity * count);

			for (int k = 0; k < 2;++k)
			{
				// Resources are deducted only after the queue was extended.
				MonoSingleton<DataHelper>.instance.AdjustBuyType(goods_type[k],goods_value[k]);
			}

			if (uiMain.instance != null)
			{
				uiMain.instance.SendMessage("OnPlayerBean");
			}

			if (OnQueueChanged != null)
				OnQueueChanged();
		}

		public void SendNow()
		{
			// The countdown resets even when nothing is pending.
			_state_time = SEND_INTERVAL;

			string str = string.Empty;

			var it = _map.GetEnumerator();
			while(it.MoveNext())
			{
				QueueEntry q = it.Current.Value;
				if (q._requests.Count <= 0)
					continue;

				for (int i = 0; i < q._requests.Count; ++i)
				{
					ReqEntry r = q._requests[i];

					if (str.Length > 0)
					{
						str += ";";
					}
					// Builds "bid:tid:count" items joined by ";". Requests are cleared after being
					// added, so each is sent once.
					str += q._building_bean.bid + ":" + r.tid + ":" + r.count;
				}

				q._requests.Clear();
			}
			if (str.Length > 0)
				NetHelper.instance.RequestTroopsTrain(str);
		}
		#endregion Protected Functions

		#region MonoSingleton overrides
		protected void FixedUpdate()
		{
			// Calculate real time delta.
			float real_time = Time.realtimeSinceStartup;
			// The delta is taken before the stopped check, so stopped time is not added up for
			// later.
			float real_dtime = real_time - _last_real_time;
			_last_real_time = real_time;

			if (NetHelper.instance.stopped)
				return;

			_state_time -= real_dtime;;
			if (_state_time <= 0f)
				SendNow();

			bool changed = false;

			var it = _map.GetEnumerator();
			while(it.MoveNext())
			{
				QueueEntry h = it.Current.Value;
				if (h._building_bean.queue.Count <= 0)
					continue;

				// Only idle buildings advance their queues.
				if (h._building_bean.bstate != (int)BuildState.Idle)
					continue;

				if (isOver (h._building_bean.bid))
				{
					// A blocked head is held at zero, so it completes on the first frame after
					// capacity frees up.
					h._building_bean.bstatetime = 0f;
					continue;
				}

				h._building_bean.bstatetime -= real_dtime;
				if (h._building_bean.bstatetime <= 0f)
				{
					//　完了時の処理
					TrainingEntry t = h._building_bean.queue[0];

					// At most one unit per building completes per frame. Adding needtime to the
					// timer keeps any overshoot.
					t.count--;

					UnitBean ub = _units.ContainsKey(t.tid)?_units[t.tid]:null;
					if (ub == null)
					{
						ub = new UnitBean();
						ub.utid = t.tid;
						ub.ucount = 1;

						_units[ub.utid] = ub;
					}
					else
					{
						ub.ucount++;
					}

					// Is finished ?
					if (t.count <= 0)
					{
						h._building_bean.queue.RemoveAt(0);
					}

					// Re-Calculate the next queue stae.
					t = h._building_bean.queue.Count > 0?h._building_bean.queue[0]:null;

					if (t != null)
					{
						int base_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(t.tid);
						UnitLevelModel m = MonoSingleton<DataHelper>.instance.getUnitLevelModel (base_tid);

						h._building_bean.bstatetime += m.needtime;
					}
					else
					{
						h._building_bean.bstatetime = 0f;
					}

					changed = true;

					// Recalculating here lets isOver for later buildings in this loop see the new
					// unit.
					CalculateUnitLoads();

				}
			}

			if (changed && OnUnitChanged != null)
				OnUnitChanged();
		}
		#endregion MonoSingleton overrides
	}
}
