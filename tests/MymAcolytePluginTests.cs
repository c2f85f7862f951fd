using MymAcolyte.Example;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MymAcolyte.Tests
{
    // The plug-in keeps static state: the tests stay in one class, which xunit runs one test at a time.
    public class MymAcolytePluginTests
    {
        /// <summary>
        /// Token that the added skin must carry and that LoadStrings must map to "Mym".
        /// </summary>
        private const string NameToken = "GARRAREX_SKIN_MYMACOLYTEMODDEF_NAME";

        /// <summary>
        /// Redirects Console.Out only while the queued callbacks run. The finally block restores it
        /// even if a callback throws, so later tests still write to the real console.
        /// </summary>
        private static string MakeBodyCatalogAvailable()
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                BodyCatalog.availability.MakeAvailable();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void StartGivesTheFourMaterialsTheHGStandardShader()
        {
            // Reads the plug-in's private static list by reflection. Clearing it first is what
            // lets the assertion below expect exactly four materials after one load.
            var materials = (List<Material>)typeof(MymAcolytePlugin).GetField("materialsWithRoRShader", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            materials.Clear();
            Game.BuildContent("AcolyteBody", Game.ModelParts);
            Game.LoadPlugin();

            // Order matters: Body, Weapon, Harvester, Arm, each under Assets/skin.
            Assert.Equal(new[] { "Body", "Weapon", "Harvester", "Arm" }.Select(name => $"Assets/skin/MymAcolyteMat{name}.mat"), materials.Select(material => material.name));
            Assert.All(materials, material => Assert.Equal("HGStandard", material.shader.name));
        }

        [Fact]
        public void LoadingStringsNamesTheSkinMym()
        {
            Game.BuildContent("AcolyteBody", Game.ModelParts);
            Game.LoadPlugin();
            var language = new Language();
            language.LoadStrings();

            Assert.Equal("Mym", language.GetLocalizedStringByToken(NameToken));
        }

        [Fact]
        public void AvailableBodyCatalogAppendsTheMymSkin()
        {
            var body = Game.BuildContent("AcolyteBody", Game.ModelParts);
            Game.LoadPlugin();
            // An empty log means the skin was added without any warning or error.
            Assert.Empty(MakeBodyCatalogAvailable());

            var skins = Game.Skins(body);
            Assert.Equal("skinAcolyteDefault", skins[0].name);
            Assert.Equal(2, skins.Length);
            var skin = skins[1];
            Assert.Equal("MymAcolyteModDef", skin.name);
            Assert.Equal(NameToken, skin.nameToken);
            Assert.Equal(@"Assets\SkinMods\MymAcolyte\Icons\MymAcolyteModDefIcon.png", skin.icon.name);
            Assert.Equal("Mym", skin.unlockableDef.cachedName);
            var eyes = Assert.Single(skin.skinDefParams.gameObjectActivations);
            Assert.Equal("acolyte_eyes", eyes.gameObject.name);
            Assert.False(eyes.shouldActivate);
            // Six renderer infos. Element 3 is left_arm, and Arm.mat is shared by left_arm,
            // right_arm and Harvester_Body. acolyte_eyes has none; it is hidden instead.
            Assert.Equal(new[]
            {
                "acolyte_geo Body.mat HGStandard", "Acolyte_Weapon_geo Weapon.mat HGStandard", "Harvester_Weapon_low Harvester.mat HGStandard",
                "left_arm Arm.mat HGStandard", "right_arm Arm.mat HGStandard", "Harvester_Body Arm.mat HGStandard"
            }, skin.skinDefParams.rendererInfos.Select(info => $"{info.renderer.name} {info.defaultMaterial.name.Replace("Assets/skin/MymAcolyteMat", "")} {info.defaultMaterial.shader.name}"));
            // Each mesh is "m" plus its part name, except Harvester_Body, which takes
            // mymDragon_Body.
            Assert.Equal(new[]
            {
                "acolyte_geo macolyte_geo.mesh", "Acolyte_Weapon_geo mAcolyte_Weapon_geo.mesh", "Harvester_Weapon_low mHarvester_Weapon_low.mesh",
                "left_arm mleft_arm.mesh", "right_arm mright_arm.mesh", "Harvester_Body mymDragon_Body.mesh"
            }, skin.skinDefParams.meshReplacements.Select(replacement => $"{replacement.renderer.name} {replacement.mesh.name.Replace(@"Assets\SkinMods\MymAcolyte\Meshes\", "")}"));
        }

        [Fact]
        public void SkinJobLogsWhyItCannotAddTheSkinAndLeavesTheSkins()
        {
            // The catalog now holds only CommandoBody, so looking up AcolyteBody fails.
            var otherBody = Game.BuildContent("CommandoBody", Game.ModelParts);
            Game.LoadPlugin();
            Assert.Contains("[Warning:Mym Acolyte] Failed to add \"MymAcolyteModDef\" skin because \"AcolyteBody\" doesn't exist", MakeBodyCatalogAvailable());
            Assert.Single(Game.Skins(otherBody));

            var body = Game.BuildContent("AcolyteBody", Game.ModelParts);
            // The catalog's AcolyteBody is a bare object without a ModelLocator. The built body,
            // which does have one, is not in the catalog and keeps its single skin.
            BodyCatalog.bodyPrefabs = new[] { new GameObject("AcolyteBody") };
            Game.LoadPlugin();
            Assert.Contains("skin to \"AcolyteBody\" because it doesn't have \"ModelLocator\" component", MakeBodyCatalogAvailable());
            Assert.Single(Game.Skins(body));

            // Without left_arm, renderer info element 3 (zero-based, after acolyte_geo, the weapon
            // and the harvester) has no renderer to match.
            body = Game.BuildContent("AcolyteBody", Game.ModelParts.Where(part => part != "left_arm"));
            Game.LoadPlugin();
            var log = MakeBodyCatalogAvailable();
            Assert.Contains("Field causing issue: Renderer Infos, element: 3", log);
            Assert.Contains("There is no renderer with the name \"left_arm\"", log);
            // A failed skin leaves only the default skin in place.
            Assert.Single(Game.Skins(body));
        }
    }
}
