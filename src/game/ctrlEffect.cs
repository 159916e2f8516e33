using UnityEngine;

namespace game
{
    /// <summary>
    /// Visual effect entity that lives only while any child particle system is still alive.
    /// </summary>
    public class ctrlEffect : ctrlEntityBase
    {
        protected ParticleSystem[] _particles;

        protected void Awake()
        {
            // Particles are gathered once when the effect is added, since ctrlWorld may update it
            // in the same frame, before any Start.
            _particles = this.gameObject.GetComponentsInChildren<ParticleSystem>();
        }
        public override void Release()
        {
            base.Release();
            Destroy(this);
        }

        public override UpdateResult UpdateEntity(float elapsed)
        {
            // Any living particle keeps the effect alive; with no particle systems it is destroyed
            // on the first update.
            for (int i = 0; i < _particles.Length; ++i)
            {
                if (_particles[i].IsAlive())
                {
                    return UpdateResult.Continue;
                }
            }
            return UpdateResult.Destroy;
        }
    }
}
