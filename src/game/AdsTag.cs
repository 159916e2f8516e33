/*
 * Shows a name label with a background and a portrait, and turns it to face the way the camera
 * looks.
 */
using misc;
using UnityEngine;

namespace game
{
	public class AdsTag : MonoBehaviour
	{
		[SerializeField]
		protected TextMesh _txt_name;

		[SerializeField]
		protected MeshRenderer _render_back;

		[SerializeField]
		protected MeshRenderer _render_portrait;

		[SerializeField]
		protected Transform _tr_camera;

		[SerializeField]
		protected Texture2D _tex_portrait;

		[SerializeField]
		protected string _str_name;

		protected Material _back_material;

		protected Material _portrait_material;

		public void Start()
		{
			if (_back_material == null)
			{
				Shader shader = Shader.Find("Sprites/Default");
				_back_material = new Material(shader);
				_render_back.material = _back_material;
				// 2997 for the background and 2998 for the portrait make the portrait draw after
				// the background.
				_back_material.renderQueue = 2997;
			}
			if (_portrait_material == null)
			{
				Shader shader2 = Shader.Find("Sprites/Default");
				_portrait_material = new Material(shader2);
				_render_portrait.material = _portrait_material;
				_portrait_material.renderQueue = 2998;
				_portrait_material.mainTexture = null;
			}
			// Runs on every Start, even when the materials already exist.
			_back_material.mainTexture = AssetManager.Load<Sprite>("/sprites/GreenButtonSqInSD02.png").texture;
			_portrait_material.mainTexture = _tex_portrait;
			_txt_name.text = _str_name;
		}

		protected void LateUpdate()
		{
			// Zeroing the world position makes the LookAt target act as a pure direction. The
			// tag's forward becomes the camera's backward direction, with the camera's up as its
			// up.
			base.transform.position = Vector3.zero;
			base.transform.LookAt(_tr_camera.rotation * Vector3.back, _tr_camera.rotation * Vector3.up);
			// Set after the rotation, this places the tag 30 units above its parent.
			base.transform.localPosition = new Vector3(0f, 30f, 0f);
		}
	}
}
