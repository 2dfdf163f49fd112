/*
 * Runs per-frame feature code in a try/catch; the first exception from any caller sets one shared
 * flag that blocks all later Run calls until Reset.
 */
using System;
using UnityEngine;

namespace evderix.Mimic
{
    /// <summary>
    /// 例外が一度出たら、その機能は止める。
    /// 一度落ちた箇所は毎フレーム落ち続けるので、落ちるたびにログを撒かない
    /// </summary>
    internal static class MimicGuard
    {
        /// <summary>
        /// MimicNameTag destroys itself once this is set.
        /// </summary>
        public static bool Disabled { get; private set; }

        public static void Run(string where, Action action)
        {
            if (Disabled)
                return;

            try
            {
                action();
            }
            catch (Exception e)
            {
                Disabled = true;
                MimicLog.Error(where + ": " + e.GetType().Name + ": " + e.Message);
                MimicLog.Error(e.StackTrace);
            }
        }

        public static void Reset()
        {
            Disabled = false;
        }
    }
}
