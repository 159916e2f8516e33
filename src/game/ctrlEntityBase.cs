/*
 * Base for battle entities. Every virtual member defaults to an inert obstacle that is dead, on
 * team -1, never an enemy and not attackable, until a subclass overrides it. It also computes
 * where shots leave the entity and in which direction, and on release returns the object to a
 * prefab cache or destroys it.
 */
namespace game
{
   using System;
   using UnityEngine;

   public class ctrlEntityBase : MonoBehaviour
   {
      public enum UpdateResult
      {
         Continue,
         Destroy
      }

      protected int _entity_index = 0;
      protected string _prefab_path = string.Empty;

      public int entity_index { get { return _entity_index; } set { _entity_index = value; } }
      public string prefab_path { get { return _prefab_path; } set { _prefab_path = value; } }
      public Vector3 position { get { return transform.position; } set { transform.position = value; } }
      public virtual Vector3 local_position { get { return transform.localPosition; } set { transform.localPosition = value; } }

      public virtual BattleType battle_type { get { return BattleType.Obstacle; } }
      public virtual MoveType move_type { get { return MoveType.None; } }
      public virtual float atk_range { get { return 0; } }
      public virtual float radius { get { return 0; } }
      public virtual float height { get { return 0; } }
      public virtual bool is_dead { get { return true; } }
      /// <summary>
      /// The setter discards the value, so only overrides can hold a team.
      /// </summary>
      public virtual int team { get { return -1; } set {} }

      public virtual void Show( bool show )
      {
         gameObject.SetActive( show );
      }

      public virtual bool isEnemy( int team )
      {
         return false;
      }

      public virtual bool isAttackable()
      {
         return false;
      }

      public virtual Vector3 getBattlePosition( Vector3 atker_pos )
      {
         return Vector3.zero;
      }

      public virtual Vector3 getFirePosition( Vector3 atk_dir )
      {
         // Steps out from the centre by radius along atk_dir and up by half the height; e.g.
         // radius 2, height 4 and direction (1,0,0) give an offset of (2,2,0). A longer atk_dir
         // scales the step, since it is not normalized here.
         Vector3 pos = this.local_position + atk_dir * this.radius;
         pos.y += this.height * 0.5f;

         return pos;
      }

      public virtual Quaternion getFireDirection( Vector3 start, Vector3 end )
      {
         Vector3 dir = end - start;
         dir.Normalize();

         Quaternion quat = Quaternion.LookRotation( dir );

         return quat;
      }

      public virtual void Hit( int atk_power )
      {
      }

      public virtual UpdateResult UpdateEntity( float elapsed )
      {
         return UpdateResult.Continue;
      }

      public virtual void OnEndBattle( int win_team )
      {
      }

      public virtual void evtDie()
      {
      }

      public virtual void Release()
      {
         // Objects with a recorded prefab path go back to the cache for reuse instead of being
         // destroyed.
         if( _prefab_path.Length > 0 )
         {
            PrefabCacher.instance.ReleaseInstance( _prefab_path, gameObject );
         }
         else
         {
            UnityEngine.Object.Destroy( gameObject );
         }
      }
   }
}
