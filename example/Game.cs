// The start: plays the game's and BepInEx's part for the plug-in.
// dotnet run --project example [-- bodyName [modelPart...]]
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MymAcolyte.Example
{
    public static class Game
    {
        public static readonly string[] ModelParts = { "acolyte_geo", "Acolyte_Weapon_geo", "Harvester_Weapon_low", "left_arm", "right_arm", "Harvester_Body", "acolyte_eyes" };

        // Builds the game's content: the body and its model with the default skin and a renderer for each part,
        // the HGStandard shader and the Mym unlockable; BodyCatalog is not available yet.
        public static GameObject BuildContent(string bodyName, IEnumerable<string> modelParts)
        {
            // LoadAssetAsync casts the value stored under a key and throws on a missing key, so
            // the shader has to be registered here, before LoadPlugin.
            Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "HGStandard" };
            var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = "Mym";
            // The array is replaced rather than added to, so repeated BuildContent calls, as in
            // the tests, leave exactly one unlockable.
            ContentManager.unlockableDefs = new[] { unlockable };

            var body = new GameObject(bodyName);
            var model = new GameObject("mdlAcolyte");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            foreach (var part in modelParts)
            {
                var partObject = new GameObject(part);
                partObject.transform.SetParent(model.transform);
                partObject.AddComponent<Renderer>();
            }
            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinAcolyteDefault";
            defaultSkin.nameToken = "ACOLYTE_SKIN_DEFAULT_NAME";
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

            // FindBodyPrefab searches only this array, so passing a bodyName other than
            // AcolyteBody means AcolyteBody is not found. A fresh, unavailable
            // ResourceAvailability drops any callbacks queued by an earlier build.
            BodyCatalog.bodyPrefabs = new[] { body };
            BodyCatalog.availability = new ResourceAvailability();
            return body;
        }

        // Loads the plug-in as BepInEx does.
        public static MymAcolytePlugin LoadPlugin()
        {
            // AddComponent runs the component's Start at once, so BuildContent must come first.
            return new GameObject("BepInEx_Manager").AddComponent<MymAcolytePlugin>();
        }

        public static SkinDef[] Skins(GameObject body)
        {
            // Follows body, ModelLocator, model object, ModelSkinController. A missing link throws
            // NullReferenceException.
            return body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;
        }

        public static void Main(string[] args)
        {
            // For example, "-- CommandoBody" builds CommandoBody with the seven default parts. Any
            // further arguments replace the parts list.
            var body = BuildContent(args.Length > 0 ? args[0] : "AcolyteBody", args.Length > 1 ? args.Skip(1) : ModelParts);
            LoadPlugin();
            // Runs the callbacks queued while the plug-in loaded, in the order they were queued.
            BodyCatalog.availability.MakeAvailable();
            var language = new Language();
            // Runs the table-clearing body wrapped in every hook added for LoadStrings, which is
            // where tokens such as skin names get their text.
            language.LoadStrings();

            foreach (var skin in Skins(body))
            {
                Console.WriteLine($"Skin {skin.name} \"{language.GetLocalizedStringByToken(skin.nameToken)}\", unlockable {(skin.unlockableDef ? skin.unlockableDef.cachedName : "none")}, icon {(skin.icon ? skin.icon.name : "none")}");
                // The implicit bool is false for null, so skins without params print only their
                // header line.
                if (!skin.skinDefParams)
                {
                    continue;
                }
                foreach (var activation in skin.skinDefParams.gameObjectActivations.Where(a => !a.shouldActivate))
                {
                    Console.WriteLine($"  hides {activation.gameObject.name}");
                }
                foreach (var info in skin.skinDefParams.rendererInfos)
                {
                    // FirstOrDefault on a struct gives a default MeshReplacement with a null mesh
                    // when no renderer matches, which prints as "none".
                    var mesh = skin.skinDefParams.meshReplacements.FirstOrDefault(r => r.renderer == info.renderer).mesh;
                    Console.WriteLine($"  {info.renderer.name}: material {info.defaultMaterial.name} on {info.defaultMaterial.shader.name}, mesh {(mesh ? mesh.name : "none")}");
                }
            }
        }
    }
}
