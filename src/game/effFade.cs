/*
 * Pulses the alpha of every Graphic under this object, scaling each one's own starting alpha
 * between the _min_max bounds. Start records the starting alphas and hides the graphics. OnEnable
 * hides them again and restarts the timer. Update collects the graphics if Start found none, then
 * applies the pulse each frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace game
{
    public class effFade : MonoBehaviour
    {
        protected class Entry
        {
            public Graphic _graphic = null;
            public float _ori_alpha;
        }
        protected Entry[] _targets = null;
        protected float _state_time = 0;

        [SerializeField]
        protected float _cycle = 2f;
        [SerializeField]
        protected Vector2 _min_max = new Vector2( 0, 1 );

        protected void Start()
        {
            // OnEnable runs before Start on the first activation, while _targets is still null, so
            // this first hide happens here.
            if( _targets == null )
            {
                Graphic[] ret = gameObject.GetComponentsInChildren<Graphic>( );
                if( ret.Length <= 0 )
                    return;
                _targets = new Entry[ret.Length];
                for( int i = 0 ; i < ret.Length ; ++i )
                {
                    _targets[i] = new Entry( );
                    _targets[i]._graphic = ret[i];
                    var col = _targets[i]._graphic.color;
                    _targets[i]._ori_alpha = col.a;
                    col.a = 0;
                    _targets[i]._graphic.color = col;
                }
            }
        }

        protected void OnEnable()
        {
            _state_time = 0;
            if( _targets != null )
            {
                for( int i = 0 ; i < _targets.Length ; ++i )
                {
                    var col = _targets[i]._graphic.color;
                    col.a = 0;
                    _targets[i]._graphic.color = col;
                }
            }
        }

        protected void Update()
        {
            if (gameObject.activeInHierarchy)
            {
                _state_time += Time.deltaTime;

                if (_targets == null)
                {
                    // When Start found nothing, the graphics are searched for again on each Update
                    // until some exist.
                    Graphic[] ret = gameObject.GetComponentsInChildren<Graphic>();
                    if (ret.Length <= 0)
                        return;
                    _targets = new Entry[ret.Length];
                    for (int i = 0; i < ret.Length; ++i)
                    {
                        _targets[i] = new Entry();
                        _targets[i]._graphic = ret[i];
                        _targets[i]._ori_alpha = _targets[i]._graphic.color.a;
                    }
                }

                for (int i = 0; i < _targets.Length; ++i)
                {
                    var col = _targets[i]._graphic.color;
                    // _cycle scales the sine's angle, so larger values pulse faster; with 2 the
                    // peak repeats every π/2 ≈ 1.57 s. E.g. starting alpha 0.8, bounds (0.2, 1)
                    // and |sin| 0.5 give 0.8 × (0.2 + 0.5 × 0.8) = 0.48.
                    col.a = _targets[i]._ori_alpha * (_min_max.x + Mathf.Abs(Mathf.Sin(_state_time * _cycle) * (_min_max.y - _min_max.x)));
                    _targets[i]._graphic.color = col;
                }
            }
        }
    }
}
