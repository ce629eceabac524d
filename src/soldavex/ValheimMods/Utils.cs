/*
 * Static helpers for Valheim mods: integer and float clamping, reflection-based skill name
 * localization, item and scene prefab lookup, and searches over players, characters, peers and
 * scene objects. The proximity helpers build on each other: GetGameObjectsOfType collects the
 * objects Unity finds for a component type, GetGameObjectsOfTypeInRange filters them by distance,
 * the by-distance version sorts them nearest first, and GetClosestGameObjectOfType takes the head
 * of that list. The height helpers raycast with the zone system's private solid mask, and the copy
 * helpers transfer field values by reflection.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace soldavex.ValheimMods {
    internal class Utils {

        /// <summary>
        /// Clamps into the inclusive range, e.g. Guardrails(7, 1, 5) returns 5 and Guardrails(0, 1,
        /// 5) returns 1; lbound is tested first.
        /// </summary>
        public static int Guardrails(int value, int lbound, int ubound) {
            if (value < lbound) return lbound;
            if (value > ubound) return ubound;
            return value;
        }

        public static float Guardrails(float value, float lbound, float ubound) {
            if (value < lbound) return lbound;
            if (value > ubound) return ubound;
            return value;
        }

        public static void SetTranslator(int id, string idText) {
            // AddWord is non-public, so it is found by reflection and invoked on the live
            // Localization instance; id 12 registers the key "skill_12".
            var addWordMethod = typeof(Localization).GetMethod("AddWord", BindingFlags.Instance | BindingFlags.NonPublic);
            addWordMethod.Invoke(Localization.instance, new object[] { "skill_" + id.ToString(), idText });
        }

        public static string GetTranslated(int id) {
            Logging.GetLogger().Debug($"Got translation for id {id} to {Localization.instance.Localize("skill_" + id.ToString())}");
            // The returned text comes from the "$"-prefixed token, so id 12 localizes "$skill_12".
            return Localization.instance.Localize("$skill_" + id.ToString());
        }

        public static Sprite GetPrefabIcon(string prefabName) {
            Sprite sprite = null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Returns null when the name is not an item prefab or the prefab has no ItemDrop.
            if (prefab != null && prefab.TryGetComponent(out ItemDrop itemDrop)) {
                sprite = itemDrop.m_itemData.GetIcon();
            }
            return sprite;
        }
        
        // ZDO Utilities
        public static Player GetPlayerByZDOID(ZDOID zid) {
            // Linear scan of the player list; returns the first match or null.
            foreach (Player p in Player.GetAllPlayers()) {
                if (p.GetZDOID().Equals(zid)) return p;
            }
            return null;
        }
        
        public static Character GetCharacterByZDOID(string cid) {
            foreach (Character c in Character.GetAllCharacters()) {
                // Compares string forms, so cid must be formatted as ZDOID.ToString produces it.
                if (c.GetZDOID().ToString().Equals(cid)) return c;
            }
            return null;
        }
        
        public static Character GetCharacterByZDOID(ZDOID cid) {
            foreach (Character c in Character.GetAllCharacters()) {
                if (c.GetZDOID().Equals(cid)) return c;
            }
            return null;
        }
  
        public static ZNetPeer GetPeerByRPC(ZRpc rpc) {
            foreach (var peer in ZNet.instance.GetPeers()) {
                // Compares the RPC by reference; null when no peer in the list holds it.
                if (peer.m_rpc == rpc) {
                    return peer;
                }
            }
            return null;
        }

        // GameObject Utilities
        public static List<GameObject> GetGameObjectsOfType(Type t)
        {
            var prefabs = new List<GameObject>();
            foreach (var p in UnityEngine.Object.FindObjectsOfType(t))
            {
                // The cast requires t to be a Component type; each result is the GameObject
                // holding a found component.
                prefabs.Add(((Component)p).gameObject);
            }
            return prefabs;
        }
        
        public static GameObject GetClosestGameObjectOfType(Type t, Vector3 point, float radius)
        {
            var garr = Utils.GetGameObjectsOfTypeInRangeByDistance(t, point, radius);
            if (garr != null)
            {
                // The by-distance list is sorted nearest first and is null rather than empty when
                // nothing is in range, so its first element is the closest.
                return garr[0];
            }
            return null;
        }
        
        public static List<GameObject> GetGameObjectsOfTypeInRangeByDistance(Type t, Vector3 point, float radius)
        {
            List<KeyValuePair<GameObject, float>> list = new List<KeyValuePair<GameObject, float>>();
            List<GameObject> garr = Utils.GetGameObjectsOfTypeInRange(t, point, radius);
            if (garr.Count > 0)
            {
                foreach (var p in garr)
                {
                    list.Add(new KeyValuePair<GameObject, float>(p, Vector3.Distance(p.transform.position, point)));
                }

                // Ascending by distance: objects at 5, 2 and 9 come out ordered 2, 5, 9.
                list.Sort(delegate(KeyValuePair<GameObject, float> pair1, KeyValuePair<GameObject, float> pair2) {
                    return pair1.Value.CompareTo(pair2.Value);
                    });

                return list.ConvertAll(new Converter<KeyValuePair<GameObject, float>,GameObject>(x => x.Key));
            }
            return null;
        }
        
        public static List<GameObject> GetGameObjectsOfTypeInRange(Type t, Vector3 point, float radius)
        {
            // The distance test is strict, so an object exactly radius away is excluded.
            return (Utils.GetGameObjectsOfType(t).Where(x => Vector3.Distance(x.transform.position, point) < radius)).ToList<GameObject>();
        }

        // Environment Utilities
        public static float GetPointDepth (Vector3 p) {
            // Positive when the solid ground lies below the water level, e.g. water at 30 and
            // ground at 25 gives 5; negative where ground is above it.
            return ZoneSystem.instance.m_waterLevel - Utils.GetSolidHeight(p);
        }

        public static float GetSolidHeight(Vector3 p) {
            // m_solidRayMask is private to ZoneSystem, so it is read through Traverse.
            int m_solidRayMask = (int)Traverse.Create(ZoneSystem.instance).Field("m_solidRayMask").GetValue();
            float result = 0f;
            // p is a copy, so raising it does not move the caller's point; starting 1000 above and
            // casting 2000 down covers heights from p.y + 1000 to p.y - 1000.
            p.y += 1000f;
            // A hit on a collider with an attached rigidbody, or no hit at all, leaves the result
            // at 0.
            if (Physics.Raycast(p, Vector3.down, out RaycastHit r, 2000f, m_solidRayMask) && !r.collider.attachedRigidbody) {
                result = r.point.y;
            }
            return result;
        }
        
        // Transform Utilities
        public static Transform FindChild(Transform aParent, string aName)
        {
            // Depth-first: each child is checked, then its whole subtree, before the next sibling;
            // aParent itself is never matched.
            foreach (Transform child in aParent)
            {
                if (child.name == aName)
                    return child;
                
                Transform result = Utils.FindChild(child, aName);
                if (result != null)
                    return result;
            }
            return null;
        }

        public static Transform FindParent(Transform go)
        {
            // Walks up to the topmost ancestor; a transform with no parent is returned as is.
            while (go.parent != null)
            {
                go = go.parent;
            }
            return go;
        }
        
        // Prefab getter
        public static GameObject GetPrefab(string prefabName)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            Logging l = Logging.GetLogger();

            if (prefab != null) l.Debug("Found " + prefabName + " in ObjectDB");
            else // not in the ObjectDB its a "managed" prefab, found in ZNetScene
            {
                // Falls back to ZNetScene for prefabs not found in ObjectDB; a missing scene
                // instance yields null.
                prefab = ZNetScene.instance?.GetPrefab(prefabName);
                if (prefab != null) l.Debug("Found " + prefabName + " in Scene");   
            }

            return prefab;
        }
        
        public static bool CopyComponentToGameObject(Component original, ref GameObject destination) {
            Logging l = Logging.GetLogger();
            System.Type type = original.GetType();
            l.Debug($"Original Type is {type}");
            
            l.Debug($"Destination GameObject {destination?.name}");
            
            // An existing component of the same type is reused, otherwise one is added.
            Component copy = destination.GetComponent(type);
            if (copy == null) {
                copy = destination.AddComponent(type);
            }

            if (copy == null) {
                l.Debug("Destination component is null");
                return false;
            }
            
            // Copies every field reflection returns for the runtime type, static ones included;
            // properties are not copied, and private fields of base classes are not returned by
            // GetFields.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                field.SetValue(copy, field.GetValue(original));
            }
            return true;
        }

        public static bool CopyObject(System.Object original, System.Object target) {
            Logging l = Logging.GetLogger();
            System.Type t = original.GetType();
            System.Type tTarget = target.GetType();

            if (t == null) { l.Warning("Copy Object: Source object is null"); return false; }
            if (tTarget == null) { l.Warning("Copy Object: Destination object is null"); return false; }
            // Both objects must have the exact same runtime type; a subclass counts as different.
            if (tTarget != t) { l.Warning("Copy Object: Source and destination components are different types"); return false; }

            // Values are assigned directly, so reference-type fields end up shared between
            // original and target.
            foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                field.SetValue(target, field.GetValue(original));
            }
            return true;
        }
    }
} // namespace
