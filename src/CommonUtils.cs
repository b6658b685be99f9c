using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syrilia.PelteVio
{
    public static class CommonUtils
    {
        /// <summary>
        /// Waits the given game time, then runs the action. Handed to StartCoroutine.
        /// </summary>
        public static IEnumerator DelayMethod(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }

        public static void Log(string message)
        {
            Debug.Log(message);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Debug.LogWarning(string.Format(format, args));
        }

        /// <summary>
        /// Shuffles the list in place.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }
}
