/*
 * Defines a tiled obstacle that takes up three tiles on the ground and can never be attacked, be
 * an enemy or die.
 */
using UnityEngine;
using misc;
using ui;

namespace game {
    public class ctrlTent : TiledObject {

        public override BattleType battle_type {
            get {
                return BattleType.Obstacle;
            }
        }

        public override MoveType move_type {
            get {
                return MoveType.Ground;
            }
        }

        public override bool isAttackable() {
            return false;
        }

        public override bool isEnemy(int team) {
            return false;
        }

        public override bool is_dead {
            get {
                return false;
            }
        }

        public override int size {
            get {
                return 3;
            }
        }

        /// <summary>
        /// Runs the base release first, then removes only this component, not the GameObject.
        /// </summary>
        public override void Release() {
            base.Release();

            Destroy(this);
        }
    }
}
