/*
 * Caches coroutine wait objects so they are reused rather than allocated each time. A single
 * WaitForEndOfFrame is made before the first scene loads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace misc {
    public class Yield {
        private static List<KeyValuePair<float, WaitForSeconds>> waitTimeTable = new List<KeyValuePair<float, WaitForSeconds>>();

        public static WaitForEndOfFrame waitFrameEnd { get; private set; }

        public static WaitForSeconds Wait(float second) {
            for (int i = 0; i < waitTimeTable.Count; i++) {
                // Uses exact float equality, so 0.5f and 0.50001f each get their own cached entry.
                if (waitTimeTable[i].Key == second)
                    return waitTimeTable[i].Value;
            }

            waitTimeTable.Add(new KeyValuePair<float, WaitForSeconds>(second, new WaitForSeconds(second)));

            return waitTimeTable[waitTimeTable.Count - 1].Value;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init() {
            waitFrameEnd = new WaitForEndOfFrame();
        }
    }
}
