/*
 * Defines serializable battle events, each stamped with a time, that can be written as JSON and
 * applied to the world. ToJSON wraps JsonUtility's output of the public fields in an object naming
 * the event type. Process hands the event's fields to the matching ctrlWorld handler. The base
 * class and both start events change nothing when processed, and the base ToJSON returns an empty
 * string.
 */
using System;
using UnityEngine;

namespace game
{
    [Serializable]
    public class evtBattleBase
    {
        public float time;

        public virtual string ToJSON()
        {
            return string.Empty;
        }

        public virtual void Process()
        {

        }
    }

    [Serializable]
    public class evtBTStart : evtBattleBase
    {
        public int revenge;
        public CastlerInfo attacker;
        public CastlerInfo defenser;

        public override string ToJSON()
        {
            // Output looks like {"name":"evtBTStart","data":{...}}, where data holds time plus
            // this class's public fields.
            return "{\"name\":\"evtBTStart\",\"data\":" + JsonUtility.ToJson( this ) + "}";
        }
    }

    [Serializable]
    public class evtBTNPCStart : evtBattleBase
    {
        public CastlerInfo attacker;
        public NPCInfo npc;

        public override string ToJSON()
        {
            return "{\"name\":\"evtBTNPCStart\",\"data\":" + JsonUtility.ToJson( this ) + "}";
        }
    }

    [Serializable]
    public class evtBTSpawn : evtBattleBase
    {
        public int utid;
        public int team;
        public int eidx;
        public int sidx;

        public override string ToJSON()
        {
            return "{\"name\":\"evtBTSpawn\",\"data\":" + JsonUtility.ToJson( this ) + "}";
        }

        /// <summary>
        /// Forwards utid, team, eidx and sidx in that order to the world's spawn handler.
        /// </summary>
        public override void Process()
        {
            ctrlWorld.instance.evtSpawnTroops( utid, team, eidx, sidx );
        }        
    }

    [Serializable]
    public class evtBTSquadStart : evtBattleBase
    {
        public int team;
        public int sidx;

        public override string ToJSON()
        {
            return "{\"name\":\"evtBTSquadStart\",\"data\":" + JsonUtility.ToJson( this ) + "}";
        }

        public override void Process()
        {
            ctrlWorld.instance.evtStartSquad( team, sidx );
        }
    }

    [Serializable]
    public class evtBTSquadEnd : evtBattleBase
    {
        public int team;
        public int sidx;

        public override string ToJSON()
        {
            return "{\"name\":\"evtBTSquadEnd\",\"data\":" + JsonUtility.ToJson( this ) + "}";
        }

        /// <summary>
        /// Like evtBTSquadStart, identifies the squad by team and sidx.
        /// </summary>
        public override void Process()
        {
            ctrlWorld.instance.evtEndSquad( team, sidx );
        }
    }

    [Serializable]
    public class evtBTTroopsDead : evtBattleBase
    {
        public int eidx;

        public override string ToJSON()
        {
            return "{\"name\":\"evtBTTroopsDead\",\"data\":" + JsonUtility.ToJson( this ) + "}";
        }

        public override void Process()
        {
            ctrlWorld.instance.evtTroopsDead( eidx );
        }
    }
}
