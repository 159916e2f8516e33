/*
 * Holds a squad index and its list of integer entries.
 */
namespace game
{
   using System.Collections.Generic;

   public class Squad
   {
      public int squad_idx = 0;
      public List<int> entries = new List<int>();
   }
}
