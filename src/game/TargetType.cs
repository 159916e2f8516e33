/*
 * Target categories as power-of-two bit flags, so several can be combined with | and tested with
 * &, plus short alias names.
 */
namespace game
{
   public class TargetType
   {
      public const int TARGET_ALLY = 1;
      public const int TARGET_ENEMY = 2;
      public const int TARGET_BUILDING = 4;
      public const int TARGET_GROUND = 8;
      public const int TARGET_AIR = 16;
      public const int TARGET_UNDER = 32;
      // Names ctrlWorld.AdjustDamage uses.
      public const int Castle = TARGET_BUILDING, Ground = TARGET_GROUND, Air = TARGET_AIR, High = TARGET_UNDER;
   }
}
