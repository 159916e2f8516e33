/*
 * Shows a star level by turning on the first count child Images and turning the rest off. The
 * images are collected once in Awake, inactive ones included.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
    public class icnStars : MonoBehaviour
    {
        protected Image[] _stars;
        protected int _count;

        public int count { 
            get { return _count; }
            set {
                _count = value;
                Adjust();
            }
        }

        protected void Awake()
        {
            _stars = gameObject.GetComponentsInChildren<Image>(true);
        }

        protected void Start()
        {
            Adjust();
        }

        protected void Adjust()
        {
            // A count set before Awake is only stored here; Start applies it again.
            if (_stars == null)
                return;

            // With five images and a count of 3, the first three are shown; a count at or above
            // the length shows them all.
            for (int i = 0; i < _stars.Length; ++i)
                _stars[i].gameObject.SetActive(i < _count);
        }
    }
}
