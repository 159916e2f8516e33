/*
 * Turns this UI element around its z axis by lowering the angle 150 degrees per second of step
 * time; the RectTransform is cached in Start, and FixedUpdate does nothing without one.
 */
using UnityEngine;

namespace ui
{
    public class effRotate : MonoBehaviour
    {
        protected RectTransform _rt_image = null;

        protected void Start()
        {
            _rt_image = gameObject.GetComponent<RectTransform>( );
        }

        protected void FixedUpdate()
        {
            if( _rt_image == null )
                return;
            Vector3 ev = _rt_image.localRotation.eulerAngles;
            ev.z -= Time.deltaTime * 150;
            _rt_image.localRotation = Quaternion.Euler( ev );
        }
    }
}
