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
   }
}
