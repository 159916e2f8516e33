/*
 * Moves a projectile from the attacker's fire point to a spot on the target's near surface, then
 * applies its damage models when it lands. Initialize must run first, since it sets the model, the
 * endpoints and the arc height that Update reads each frame. Update advances along a straight line
 * with a sine-shaped lift, and while homing it re-aims at a living target. On arrival it sets the
 * state to Destroy, which UpdateEntity returns to its caller.
 */
using UnityEngine;

namespace game
{
    public class ctrlBullet : ctrlEntityBase
    {
        protected int _team = 0;
        public override int team { get { return _team; } set { _team = value; } }

        protected int                       _power;
        protected int                       _target_type;
        protected UnitBulletModel           _bullet_model;
        protected ctrlEntityBase            _attacker;
        protected ctrlEntityBase            _target;
        protected float                     _move_time = 0.0f;
        protected Vector3                   _start_pos = Vector3.zero;
        protected Vector3                   _target_pos = Vector3.zero;
        protected float                     _real_height;
        /// <summary>
        /// Leaves Continue only on arrival, after which Update does nothing.
        /// </summary>
        protected UpdateResult              _state = UpdateResult.Continue;

        public override void Release()
        {
            base.Release();
            Destroy(this);
        }

        public void Initialize(ctrlEntityBase attacker, UnitBulletModel model, int attack_power, ctrlEntityBase target, int tgt_type)
        {
            _bullet_model = model;
            _power = attack_power;
            _target_type = tgt_type;

            // The aim direction is unit length, so the radius offset below is in world units.
            Vector3 diff = target.local_position - attacker.local_position;
            diff.Normalize();

            _start_pos = attacker.getFirePosition(diff);
            // Example: attacker at (0,0,0), target at (10,0,0) with radius 2 and height 4 gives a
            // target point of (8,2,0).
            _target_pos = target.local_position - diff * target.radius;
            _target_pos.y += target.height * 0.5f;
            _attacker = attacker;
            _target = target;
            _move_time = 0.0f;
            _state = UpdateResult.Continue;

            transform.localPosition = _start_pos;
            // Peak lift grows with range, for example a distance of 50 and a flyheight of 2 give
            // 50 * 2 * 0.1 = 10.
            _real_height = (_target_pos - _start_pos).magnitude * _bullet_model.flyheight * 0.1f;
            transform.rotation = attacker.getFireDirection(_start_pos, _target_pos);
        }

        protected void Update()
        {
            if (_state != UpdateResult.Continue) return;

            // Dead entities are dropped so homing stops at the last aim point and damage is
            // applied with a null entity.
            if (_target != null && _target.is_dead)
            {
                _target = null;
            }

            if (_attacker != null && _attacker.is_dead)
            {
                _attacker = null;
            }

            if (_bullet_model.homing == 1 && _target != null)
            {
                // Aiming from the fixed start keeps the surface point on the side facing the
                // launch spot.
                Vector3 diff = _target.local_position - _start_pos;
                diff.Normalize();
                _target_pos = _target.local_position - diff * _target.radius;
                _target_pos.y += _target.height * 0.5f;
            }

            _move_time += Time.deltaTime;
            // Recomputed each frame, so a homing target that moves changes the flight duration.
            float full_time = (_target_pos - _start_pos).magnitude / _bullet_model.speed;
            // Clamping keeps the lerp fraction at 1 and the arc at its end on the last frame.
            if(_move_time > full_time)
            {
                _move_time = full_time;
            }
            Vector3 npos = Vector3.Lerp(_start_pos, _target_pos, _move_time / full_time);
            // Example: speed 25 over distance 50 gives 2 s, and at 1 s the sine term is 1, so the
            // bullet is 10 units above the line.
            npos.y += Mathf.Sin(Mathf.PI * _move_time / full_time) * _real_height;
            Vector3 opos = transform.localPosition;
            transform.localPosition = npos;
            Vector3 dir = npos - opos;
            dir.Normalize();
            transform.rotation = Quaternion.LookRotation(dir);

            if(_move_time >= full_time)
            {
                // Damage gets a flat heading, so the arc's pitch does not tilt it.
                dir.y = 0.0f;
                dir.Normalize();
                int[] dtids = { _bullet_model.damage1tid, _bullet_model.damage2tid, _bullet_model.damage3tid };
                for (int j = 0; j < dtids.Length; ++j)
                {
                    // An id of 0 marks an unused slot.
                    if (dtids[j] == 0)
                    {
                        continue;
                    }
                    UnitDamageModel dmgmodel = misc.MonoSingleton<DataHelper>.instance.getDamageModel(dtids[j]);
                    if (dmgmodel == null)
                    {
                        continue;
                    }
                    ctrlWorld.instance.AdjustDamage(dmgmodel, _power, _attacker, _target, _team, _target_type, transform.localPosition, dir, true);
                }
                _state = UpdateResult.Destroy;
                misc.MonoSingleton<misc.SoundHelper>.instance.PlayOneShot("hit" + _bullet_model.prefab, false);
            }
        }

        public override UpdateResult UpdateEntity(float elapsed)
        {
            return _state;
        }
    }
}
