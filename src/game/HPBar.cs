/*
 * Shows a team-coloured health bar as a sprite whose shader fill is current over maximum hit
 * points, recomputed when either value is set. Setting cur_hp also reveals the bar for five
 * seconds. LateUpdate counts that time down and hides the bar, and each frame it turns the bar to
 * face along the camera's forward axis.
 */
namespace game
{
   using UnityEngine;

   public class HPBar : MonoBehaviour
   {
      protected int _max_hp = 0;
      protected int _cur_hp = 0;
      /// <summary>
      /// Seconds left before the bar hides itself; zero means no countdown is running.
      /// </summary>
      protected float _show_time = 0;
      protected SpriteRenderer _renderer = null;

      public int max_hp
      {
         get
         {
            return _max_hp;
         }
         set
         {
            _max_hp = value;
            AdjustFill();
         }
      }

      public int cur_hp
      {
         get
         {
            return _cur_hp;
         }
         set
         {
            _cur_hp = value;
            AdjustFill();
            Show( true );
         }
      }

      /// <summary>
      /// Values 0 to 4 pick a colour; any other value leaves the current colour as it is.
      /// </summary>
      public int team
      {
         set
         {
            if( _renderer == null )
            {
               _renderer = gameObject.GetComponent<SpriteRenderer>();
            }
            switch( value )
            {
               case 0: _renderer.color = Color.white; break;
               case 1: _renderer.color = Color.blue; break;
               case 2: _renderer.color = Color.red; break;
               case 3: _renderer.color = Color.green; break;
               case 4: _renderer.color = Color.yellow; break;
            }
         }
      }

      public void Show( bool show )
      {
         gameObject.SetActive( show );
         if( show ) _show_time = 5f;
         else _show_time = 0f;
      }

      protected void AdjustFill()
      {
         if( _renderer == null )
         {
            _renderer = gameObject.GetComponent<SpriteRenderer>();
         }

         float fill = 1f;
         // A zero maximum shows a full bar instead of dividing by zero. The ratio is not clamped,
         // e.g. 30 of 120 gives 0.25 and 150 of 120 gives 1.25.
         if( _max_hp != 0 ) fill = (float)_cur_hp / (float)_max_hp;
         _renderer.material.SetFloat( "_Fill", fill );
      }

      protected void LateUpdate()
      {
         Vector3 position = transform.position;
         // At the origin the LookAt target point equals the camera direction itself; the saved
         // position is put back afterwards.
         transform.position = Vector3.zero;
         transform.LookAt( ctrlWorld.instance.cam_world.transform.rotation * Vector3.forward, ctrlWorld.instance.cam_world.transform.rotation * Vector3.up );
         transform.position = position;

         if( _show_time > 0f )
         {
            _show_time -= Time.deltaTime;
            if( _show_time <= 0f )
            {
               _show_time = 0f;
               Show( false );
            }
         }
      }
   }
}
