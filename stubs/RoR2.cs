// Stand-in for Risk of Rain 2's game code (RoR2, RoR2.ContentManagement), which no registry serves:
// the body catalog, language, model and skin types with only the members that the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ResourceAvailability
    {
        private readonly List<Action> callbacks = new List<Action>();
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                callbacks.Add(callback);
            }
        }

        /// <summary>
        /// Nothing stops a second call from marking it available again; the queue is already empty
        /// by then.
        /// </summary>
        public void MakeAvailable()
        {
            available = true;
            foreach (var callback in callbacks)
            {
                callback();
            }
            callbacks.Clear();
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();

        // The game's body prefabs, set by the game's side.
        public static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public void LoadStrings()
        {
            // Only clears the table, wrapped in the hooks added for this method. The game's
            // LoadStrings reads the language's string files instead.
            HookEndpointManager.Chain<Language>(typeof(Language).GetMethod(nameof(LoadStrings)), self => self.strings.Clear())(this);
        }

        public void SetStringByToken(string token, string localizedString)
        {
            strings[token] = localizedString;
        }

        public string GetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out var localizedString) ? localizedString : token;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public bool spawnPrefabOnModelObject;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public struct LightInfo
        {
        }
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        // The game's unlockables, set by the game's side.
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
