using System;
using System.Xml.Serialization;
using System.Collections.Generic;


namespace game
{
	// 유닛 훈련 대기열 항목
	public class TrainingEntry
	{
		public int tid;
		public int count;
	}

	public class BuildingBean
	{
		public int bid;
		public int btype;		// Base Building Type
		public int btid;		// Real Building Type
		public int bstate;		// 현재 빌딩 상태		
		public float bstatetime = 0;	// 다음 빌딩상태 완료 시간
		public int bcompleted;	// 빌딩 강화 완료 비
		public int forgetid;	// 해금한 forge tid
		public int capacity;	// 현재 유닛 최대 생성가능수 for deploy center
		public int load;		// 현재 유닛 생성수 for deploy center
		/// <summary>
		/// These flags are client-side markers that are serialized like any other public field.
		/// </summary>
		public bool just_completed = false;		// 지금 막 업그레이드가 끝난 건물
		/// <summary>
		/// Order matters here because the list is read in the same order as its XML children.
		/// </summary>
		public List<TrainingEntry> queue = new List<TrainingEntry>();	// for each building producing trops : 유닛 훈련소만...
		public string allies = "";		// 동맹스토어 소속여부 for INSERT
		public bool just_added = false;
		/// <summary>
		/// Stays -1 when the building is not a multi tower or the slot was not sent.
		/// </summary>
		public int slot = -1;		// 멀티타워가 설치된 슬롯위치
	}

	public class ResearchBean
	{
        public int rtid;            // 연구실 INDEX
    }

	public class UnitBean
	{
        // unit status
        public int utid;             // tid
        public int ucount;          // 수량
		/// <summary>
		/// Keeps the unit's original tid when the unit moves from the castle to barracks, so utid
		/// alone may differ from the type it was trained as.
		/// </summary>
		public int realtid;	// before gid : 유닛의 원래 tid (for CASTLE TO BARRACKS)
	}


	// player achieve
	public class Achieve
	{
		public string name;		// achievement name
		public int clear;		// current amount
		public int acc;			// accumulated amount
	}
};
