/*
 * Battle events that serialize themselves and are processed by ctrlWorld. Each ToJSON wraps
 * JsonUtility's output for the object in an envelope with the event name and its data. Process
 * passes the event's field to the matching ctrlWorld handler, while evtCastleHitted has no Process
 * of its own here.
 */
using UnityEngine;

namespace game
{
    [System.Serializable]
    public class evtCastleHitted : evtBattleBase
    {
        public int team;
        /// <summary>
        /// A positive amount, the negated sum Hit collects.
        /// </summary>
        public int damaged;

        public evtCastleHitted() { }

        public override string ToJSON()
        {
            // The name string must match the class for the event to be told apart from the others.
            return "{\"name\":\"evtCastleHitted\",\"data\":" + JsonUtility.ToJson(this) + "}";
        }
    }

    [System.Serializable]
    public class evtCastleDestroyed : evtBattleBase
    {
        public int team;

        public evtCastleDestroyed() { }

        public override string ToJSON()
        {
            return "{\"name\":\"evtCastleDestroyed\",\"data\":" + JsonUtility.ToJson(this) + "}";
        }

        public override void Process()
        {
            // Marks the given team's castle as destroyed in the world.
            ctrlWorld.instance.evtCastleDestroyed(team);
        }
    }

    [System.Serializable]
    public class evtBTEnd : evtBattleBase
    {
        public evtBTEnd() { }

        public override string ToJSON()
        {
            return "{\"name\":\"evtBTEnd\",\"data\":" + JsonUtility.ToJson(this) + "}";
        }

        public override void Process()
        {
            // This event has no data and stops the replay.
            ctrlWorld.instance.evtEndReplay();
        }
    }

    [System.Serializable]
    public class evtTowerDestroyed : evtBattleBase
    {
        /// <summary>
        /// Entity index of the destroyed tower, passed as is to ctrlWorld.
        /// </summary>
        public int eidx;

        public evtTowerDestroyed() { }

        public override string ToJSON()
        {
            return "{\"name\":\"evtTowerDestroyed\",\"data\":" + JsonUtility.ToJson(this) + "}";
        }

        public override void Process()
        {
            ctrlWorld.instance.evtTowerDestroyed(eidx);
        }
    }
}
