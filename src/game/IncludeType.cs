namespace game
{
   /// <summary>
   /// Distinct powers of two, so flags combine with OR, e.g. ATTACKER|ENEMY = 9.
   /// </summary>
   public class IncludeType
   {
      public const int INCLUDE_ATTACKER = 1;
      public const int INCLUDE_HITTER = 2;
      public const int INCLUDE_ALLY = 4;
      public const int INCLUDE_ENEMY = 8;
      public const int INCLUDE_MULTI = 16;
      // Names ctrlWorld.AdjustDamage uses: Player lets the enemy side be hit, Enemies runs the area search.
      public const int Attacker = INCLUDE_ATTACKER, Hitter = INCLUDE_HITTER, Allies = INCLUDE_ALLY, Player = INCLUDE_ENEMY, Enemies = INCLUDE_MULTI;
   }
}
