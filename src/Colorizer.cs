/*
 * Runs in edit mode as well as play mode. Whenever TintColor changes, it copies the color into
 * each child renderer's _TintColor and into the first child Light.
 */
using UnityEngine;

[ExecuteInEditMode]
public class Colorizer : MonoBehaviour
{
	public Color TintColor;

	private Color oldColor;

	public bool UseInstanceWhenNotEditorMode = true;

	private void Start()
	{
	}

	private void Update()
	{
		if (oldColor != TintColor)
		{
			ChangeColor(base.gameObject, TintColor);
		}
		oldColor = TintColor;
	}

	private void ChangeColor(GameObject effect, Color color)
	{
		Renderer[] componentsInChildren = effect.GetComponentsInChildren<Renderer>();
		Renderer[] array = componentsInChildren;
		Material material = null;
		foreach (Renderer renderer in array)
		{
			// In play mode this edits a per-renderer material instance; otherwise it edits the
			// shared asset, which affects every user of it.
			if (UseInstanceWhenNotEditorMode && Application.isPlaying)
			{
				material = renderer.material;
			}
			else
			{
				material = renderer.sharedMaterial;
			}
			if (!(material == null) && material.HasProperty("_TintColor"))
			{
				// Each material keeps its own alpha.
				color.a = material.GetColor("_TintColor").a;
				material.SetColor("_TintColor", color);
			}
		}
		Light componentInChildren = effect.GetComponentInChildren<Light>();
		if (componentInChildren != null)
		{
			componentInChildren.color = color;
		}
	}
}
