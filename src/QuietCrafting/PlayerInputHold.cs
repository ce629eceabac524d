/*
 * Holds the player's input through reflection. Acquire finds the player type by name, reads its
 * static Instance and calls its add-pause method with a fixed key, then keeps the instance and the
 * matching remove method. Release calls that remove method with the same key. Acquire does nothing
 * while a hold exists, and Release clears the stored state even when the call throws; failures are
 * logged, not thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuietCrafting
{
    internal sealed class PlayerInputHold
    {
        private const string Key = "QuietCrafting.SoundMenu";
        private UnityEngine.Object heldPlayer;
        private MethodInfo release;
        internal void Acquire()
        {
            if (heldPlayer) return;
            try
            {
                Type type = AccessTools.TypeByName("Wish.Player");
                var player = type?.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    ?.GetValue(null) as UnityEngine.Object;
                MethodInfo add = type?.GetMethod("AddPauseObject", new[] { typeof(string) });
                MethodInfo remove = type?.GetMethod("RemovePauseObject", new[] { typeof(string) });
                // If any piece is missing, nothing is held and Release then does nothing.
                if (!player || add == null || remove == null) return;
                add.Invoke(player, new object[] { Key });
                heldPlayer = player;
                release = remove;
            }
            catch (Exception exception) { Plugin.Warn("Could not hold sound menu input: " + exception); }
        }
        internal void Release()
        {
            try
            {
                if (heldPlayer) release?.Invoke(heldPlayer, new object[] { Key });
            }
            catch (Exception exception) { Plugin.Warn("Could not release sound menu input: " + exception); }
            finally { heldPlayer = null; release = null; }
        }
    }
}
