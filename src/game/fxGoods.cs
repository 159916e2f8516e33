/*
 * Shows a floating count popup. Each frame it turns to match the world camera's facing, fades its
 * text in and out over a fixed lifetime while the text drifts upward, and destroys its GameObject
 * once no child particle system is still alive. Start gathers the particle systems that LateUpdate
 * polls, and the text setter writes into the serialized TextMesh.
 */
using UnityEngine;

namespace game
{
    public class fxGoods : MonoBehaviour
    {
        protected const float LIFE_TIME = 1.5f;

        [SerializeField]
        protected TextMesh _txt_count;
        protected float _time;
        protected ParticleSystem[] _particles;

        public fxGoods() : base() {
        }

        public string text {
            set {
                this._txt_count.text = value;
            }
        }

        protected void Start() {
            this._particles = base.gameObject.GetComponentsInChildren<ParticleSystem>();

            this._time = 0.0f;
        }

        public void LateUpdate() {
            var pos = base.transform.position;
            base.transform.position = Vector3.zero;
            // The object is moved to the origin before LookAt so its rotation depends only on the
            // camera's orientation, facing the same way as the camera rather than toward its
            // position; the saved position is restored next.
            base.transform.LookAt(ctrlWorld.instance.cam_world.transform.rotation * Vector3.back, ctrlWorld.instance.cam_world.transform.rotation * Vector3.up);
            base.transform.position = pos;

            this._time += Time.deltaTime;
            // The clamp keeps the sine argument at most PI, so alpha reaches 0 at the end and
            // stays there.
            if (this._time > LIFE_TIME) {
                this._time = LIFE_TIME;
            }
            var a = Color.white;
            // Alpha follows half a sine wave: 0 at 0s, 1 at 0.75s, 0 again at 1.5s.
            a.a = Mathf.Sin(Mathf.PI * this._time / LIFE_TIME);
            this._txt_count.color = a;
            var p = this._txt_count.transform.localPosition;
            p.y += Time.deltaTime * 15.0f;
            this._txt_count.transform.localPosition = p;

            bool bDone = true;
            // Only particle liveness ends the effect, not the text fade; with no particle systems
            // the object is destroyed on its first LateUpdate.
            for(int i = 0; i < this._particles.Length; ++i) {
                if (this._particles[i].IsAlive(true) == true) {
                    bDone = false;
                    break;
                }
            }
            if (bDone == true) {
                Object.Destroy(base.gameObject);
            }
        }
    }
}
