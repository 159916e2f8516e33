/*
 * Labels a map prop with a count badge and an optional fill bar, and keeps itself turned toward
 * the camera each frame. Assign map_prop first: it sets the badge, builds the bar's material once
 * and hides the bar. A later rate assignment is what makes the bar visible.
 */
namespace game
{
   using UnityEngine;
   using UnityEngine.UI;

   public class PropTag : MonoBehaviour
   {
      [SerializeField]
      protected GameObject _obj_count = null;
      [SerializeField]
      protected TextMesh _txt_count = null;
      [SerializeField]
      protected SpriteRenderer _render_back = null;

      protected MapProp _map_prop = null;
      protected Material _back_material = null;
      protected Material _portrait_material = null;

      public MapProp map_prop
      {
         set
         {
            _map_prop = value;

            // A count of one or less hides the badge; 100 or more shows "99+", e.g. 250 prints 99+
            // while 42 prints 42.
            if( _map_prop.cnt <= 1 )
            {
               _obj_count.SetActive( false );
            }
            else
            {
               _obj_count.SetActive( true );
               if( _map_prop.cnt >= 100 )
               {
                  _txt_count.text = "99+";
               }
               else
               {
                  _txt_count.text = string.Empty + _map_prop.cnt;
               }
            }
            
            // The material is built only on the first assignment and is reused when later props
            // are set on this tag.
            if( _back_material == null )
            {
               Shader clip_area_shader = Shader.Find( "Sprites/ClipArea" );
               _back_material = new Material( clip_area_shader );
               _render_back.material = _back_material;
               _back_material.renderQueue = 2997;
               _back_material.mainTexture = misc.AssetManager.Load<Sprite>( "/sprites/white.png" ).texture;
            }

            _render_back.gameObject.SetActive(false);
         }
      }

      public float rate
      {
         set
         {
            _render_back.gameObject.SetActive(true);
            _render_back.material.SetFloat("_Fill", value);
         }
      }

      protected void LateUpdate()
      {
         Vector3 position = transform.position;
         transform.position = Vector3.zero;
         // Faces along the camera's back axis, where the health bar uses its forward axis.
         transform.LookAt( ctrlWorld.instance.cam_world.transform.rotation * Vector3.back, ctrlWorld.instance.cam_world.transform.rotation * Vector3.up );
         transform.position = position;
      }
   }
}
