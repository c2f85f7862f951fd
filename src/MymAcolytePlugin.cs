/*
 * Adds an extra skin to the game's "AcolyteBody" character by building a SkinDef from assets in an
 * embedded asset bundle. Start loads the bundle, hooks language loading so the skin's name token
 * has a display string, points the bundle's materials at the game's HGStandard shader, and defers
 * skin construction until the body catalog is ready. Skin construction wraps each field assignment
 * in TryCatchThrow, and the ThrowIf helpers tag failures with an element index. One catch block
 * turns both into warning logs. The skin is appended to the model's ModelSkinController only if
 * every field was built without an exception.
 */
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace MymAcolyte
{
    [BepInPlugin("com.garrarex.MymAcolyte", "Mym Acolyte", "2.0.0")]
    public class MymAcolytePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by Start, the shader replacement and the skin builder. It must be loaded before
        /// either of the other two runs.
        /// </summary>
        private static AssetBundle assetBundle;
        internal static MymAcolytePlugin Instance { get; private set; }
        /// <summary>
        /// Evaluates to null until Start has assigned Instance, so logging through it needs Start
        /// to have run first.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Wraps any exception raised while filling one SkinDef field. Its Message holds the field
        /// label passed to TryCatchThrow, and InnerException holds the original error.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Raised by the ThrowIf helpers. Index is the position of the failing entry within the
        /// array being built, so the log can point at one element.
        /// </summary>
        private class ElementException : Exception
        {
            public int Index { get; }

            public ElementException(int index, string message) : base(message)
            {
                Index = index;
            }
        }

        /// <summary>
        /// Holds a reference to each bundle material whose shader was swapped in
        /// LoadMaterialsWithReplacedShader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private void Start()
        {
            // Set first so that InstanceLogger is usable inside the callbacks registered below.
            Instance = this;
            var assembly = Assembly.GetExecutingAssembly();
            using (var assetStream = assembly.GetManifestResourceStream("MymAcolyte.garrarexmymacolyte"))
            {
                // The bundle is loaded synchronously here, before ReplaceShaders and the
                // body-catalog callback read from assetBundle.
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Skin construction needs BodyCatalog.FindBodyPrefab, so it waits for the catalog's
            // availability signal instead of running in Start.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Installs a MonoMod detour on Language.LoadStrings. The game's loader then passes
            // through LanguageLoadStrings, which receives the original method as orig.
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", new string[] {
                "Assets/skin/MymAcolyteMatBody.mat",
                "Assets/skin/MymAcolyteMatWeapon.mat",
                "Assets/skin/MymAcolyteMatHarvester.mat",
                "Assets/skin/MymAcolyteMatArm.mat"
            });
        }

        /// <summary>
        /// The shader is fetched through Addressables and awaited synchronously with
        /// WaitForCompletion. It is then assigned to each named material from the bundle, so those
        /// materials render with the game's own shader.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            var rorShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var materialPath in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = rorShader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Calls the original loader first and only then sets the token. Setting it after orig
        /// means the string is applied once the language's normal strings have been loaded.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("GARRAREX_SKIN_MYMACOLYTEMODDEF_NAME", "Mym");
        }

        private static void BodyCatalogInit()
        {
            AddAcolyteBodyMymAcolyteModDefSkin();
        }

        /// <summary>
        /// Each guard that logs a warning and returns leaves the skin list untouched.
        /// </summary>
        private static void AddAcolyteBodyMymAcolyteModDefSkin()
        {
            var bodyName = "AcolyteBody";
            var skinName = "MymAcolyteModDef";

            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // If modelTransform is null, reading gameObject throws. That error is caught by
                // the general Exception handler at the bottom.
                var mdl = modelLocator.modelTransform.gameObject;
                var modelSkinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes renderers on inactive child objects. Every name lookup
                // below takes the first renderer with a matching name.
                var renderers = mdl.GetComponentsInChildren<Renderer>(true);
                var lights = mdl.GetComponentsInChildren<Light>(true);

                // The SkinDef and its SkinDefParams are created as ScriptableObject instances, and
                // the params object is linked to the skin before any field is filled.
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams = skinParams;

                TryCatchThrow("Icon",
                    () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MymAcolyte\\Icons\\MymAcolyteModDefIcon.png"));

                skin.name = skinName;
                skin.nameToken = "GARRAREX_SKIN_MYMACOLYTEMODDEF_NAME";

                skin.rootObject = mdl;

                TryCatchThrow("Base Skins",
                    () => skin.baseSkins = Array.Empty<SkinDef>());

                TryCatchThrow("Unlockable Name",
                    () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Mym"));

                // Makes the "acolyte_eyes" object inactive while this skin is applied. If that
                // renderer is absent, ThrowIfNull raises element 0 of "Game Object Activations".
                TryCatchThrow("Game Object Activations", () => skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = ThrowIfNull(0, $"There is no renderer with the name \"{"acolyte_eyes"}\"", renderers.FirstOrDefault(r => r.name == "acolyte_eyes")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false
                    }
                });

                // Six renderer entries in a fixed order, 0 to 5. The arm material is shared by
                // "left_arm", "right_arm" and "Harvester_Body". For example, if "left_arm" is
                // missing, ThrowIfNull(3, …) throws, TryCatchThrow wraps it as "Renderer Infos",
                // and the log reads "Field causing issue: Renderer Infos, element: 3".
                TryCatchThrow("Renderer Infos", () => skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
					new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/skin/MymAcolyteMatBody.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
                        renderer = ThrowIfNull(0, $"There is no renderer with the name \"{"acolyte_geo"}\"", renderers.FirstOrDefault(r => r.name == "acolyte_geo"))
                    },
					new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/skin/MymAcolyteMatWeapon.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
                        renderer = ThrowIfNull(1, $"There is no renderer with the name \"{"Acolyte_Weapon_geo"}\"", renderers.FirstOrDefault(r => r.name == "Acolyte_Weapon_geo"))
                    },
					new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/skin/MymAcolyteMatHarvester.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
                        renderer = ThrowIfNull(2, $"There is no renderer with the name \"{"Harvester_Weapon_low"}\"", renderers.FirstOrDefault(r => r.name == "Harvester_Weapon_low"))
                    },
					new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/skin/MymAcolyteMatArm.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
                        renderer = ThrowIfNull(3, $"There is no renderer with the name \"{"left_arm"}\"", renderers.FirstOrDefault(r => r.name == "left_arm"))
                    },
					new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/skin/MymAcolyteMatArm.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
                        renderer = ThrowIfNull(4, $"There is no renderer with the name \"{"right_arm"}\"", renderers.FirstOrDefault(r => r.name == "right_arm"))
                    },
					new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/skin/MymAcolyteMatArm.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
                        renderer = ThrowIfNull(5, $"There is no renderer with the name \"{"Harvester_Body"}\"", renderers.FirstOrDefault(r => r.name == "Harvester_Body"))
                    }
                });
                // Uses the same six renderer names and indices as the renderer infos. Each
                // renderer is paired with a replacement mesh from the bundle, so a missing
                // renderer fails here at the same element number.
                TryCatchThrow("Mesh Replacements", () => skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MymAcolyte\\Meshes\\macolyte_geo.mesh"),
                        renderer = ThrowIfNull(0, $"There is no renderer with the name \"{"acolyte_geo"}\"", renderers.FirstOrDefault(r => r.name == "acolyte_geo"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MymAcolyte\\Meshes\\mAcolyte_Weapon_geo.mesh"),
                        renderer = ThrowIfNull(1, $"There is no renderer with the name \"{"Acolyte_Weapon_geo"}\"", renderers.FirstOrDefault(r => r.name == "Acolyte_Weapon_geo"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MymAcolyte\\Meshes\\mHarvester_Weapon_low.mesh"),
                        renderer = ThrowIfNull(2, $"There is no renderer with the name \"{"Harvester_Weapon_low"}\"", renderers.FirstOrDefault(r => r.name == "Harvester_Weapon_low"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MymAcolyte\\Meshes\\mleft_arm.mesh"),
                        renderer = ThrowIfNull(3, $"There is no renderer with the name \"{"left_arm"}\"", renderers.FirstOrDefault(r => r.name == "left_arm"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MymAcolyte\\Meshes\\mright_arm.mesh"),
                        renderer = ThrowIfNull(4, $"There is no renderer with the name \"{"right_arm"}\"", renderers.FirstOrDefault(r => r.name == "right_arm"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MymAcolyte\\Meshes\\mymDragon_Body.mesh"),
                        renderer = ThrowIfNull(5, $"There is no renderer with the name \"{"Harvester_Body"}\"", renderers.FirstOrDefault(r => r.name == "Harvester_Body"))
                    }
                });

                // The skin defines no light replacements. The lights gathered earlier are not
                // referenced in any field.
                TryCatchThrow("Light Infos", () => skinParams.lightReplacements = new CharacterModel.LightInfo[0]);

                TryCatchThrow("Minion Skin Replacements", () => skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>());


                // Reached only after every TryCatchThrow above succeeded, so a partially built
                // skin is never registered. Array.Resize creates a longer array. For example, with
                // 3 existing skins it grows to length 4 and the new skin goes in slot 3.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
            }
            catch (FieldException ex)
            {
                // Handles an ElementException that was raised inside a field lambda and wrapped by
                // TryCatchThrow. The log then gives both the field label and the element index.
                if (ex.InnerException is ElementException innerException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {innerException.Index}");
                    InstanceLogger.LogWarning(innerException.Message);
                    InstanceLogger.LogError(ex.InnerException);
                }
                else
                {
                    // Handles any other failure inside a field lambda, such as a bundle lookup
                    // error. Only the field label is known here.
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                    InstanceLogger.LogError(ex.InnerException);
                }
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Returns value unchanged unless it equals expected, in which case it throws an
        /// ElementException carrying index. The comparison uses the enum's Equals.
        /// </summary>
        private static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }

            return value;
        }

        /// <summary>
        /// Returns array[elementIndex] when the array is non-null and longer than elementIndex. A
        /// null array or one of length elementIndex or less throws an ElementException tagged with
        /// index.
        /// </summary>
        private static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            if (array == null || array.Length <= elementIndex)
            {
                throw new ElementException(index, message);
            }

            return array[elementIndex];
        }

        /// <summary>
        /// Returns value unchanged so it can be used inline in object initializers. A null value
        /// throws an ElementException tagged with index.
        /// </summary>
        private static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            if (value == null)
            {
                throw new ElementException(index, message);
            }

            return value;
        }

        /// <summary>
        /// A null action does nothing. Any exception from the action, including an
        /// ElementException, is rethrown as a FieldException labelled with message, with the
        /// original kept as InnerException.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Adds a T component only when obj passes Unity's liveness check and has no T yet, so
        /// calling it repeatedly never adds a duplicate.
        /// </summary>
        private static void TryAddComponent<T>(GameObject obj) where T : Component
        {
            if (obj && !obj.GetComponent<T>())
            {
                obj.AddComponent<T>();
            }
        }
    }
}
