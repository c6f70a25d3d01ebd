/*
 * Drives the plug-in through the example host and checks what its skins do to a Captain model. The
 * body from Host.Start supplies the catalog entry and the skins that the tests read. Tests that
 * change a model apply those skins to fresh bodies from Host.BuildCaptainBody, so each one works
 * on bones of its own. Accessory checks one attached part and its DynamicBone settings, and the
 * bone-order tests splice the expected accessories into a copy of the original bone list.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using CaptainYveltal;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The plug-in keeps static state, so the host starts it once for all tests; a test that puts
	/// accessories on builds a Captain body of its own.
	/// </summary>
	public class JobTests
	{
		private static readonly GameObject CaptainBody = Host.Start();

		/// <summary>
		/// Index 0 is Host's default skin, and 1 and 2 are the plug-in's Yveltal and shiny skins,
		/// in the order asserted in the catalog test.
		/// </summary>
		private static SkinDef[] Skins => Model(CaptainBody).GetComponent<ModelSkinController>().skins;

		private static GameObject Model(GameObject body)
		{
			return body.GetComponent<ModelLocator>().modelTransform.gameObject;
		}

		/// <summary>
		/// The named child of the bone, checked to carry a DynamicBone rooted at itself and set from the plug-in's data
		/// </summary>
		private static Transform Accessory(Transform bone, string name)
		{
			// Single fails when the bone has no child of that name or has several, so a skin
			// applied twice must not leave a duplicate accessory.
			var accessory = Enumerable.Range(0, bone.childCount).Select(bone.GetChild).Single(child => child.name == name);
			var dynamicBone = accessory.GetComponent<DynamicBone>();
			Assert.Same(accessory, dynamicBone.m_Root);
			// The tuples compare all six floats exactly, so the plug-in's values must equal these
			// literals, not merely be close to them.
			Assert.Equal((0.2f, 0.05f, 0.7f, 0.5f, 0.15f, 0f), (dynamicBone.m_Damping, dynamicBone.m_Elasticity, dynamicBone.m_Stiffness, dynamicBone.m_Inert, dynamicBone.m_Radius, dynamicBone.m_EndLength));
			Assert.Equal((new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, -0.005f, 0f)), (dynamicBone.m_EndOffset, dynamicBone.m_Gravity, dynamicBone.m_Force));
			// Assert.Empty also fails on null, and the stub leaves both lists null, so the plug-in
			// must assign lists of its own.
			Assert.Empty(dynamicBone.m_Colliders);
			Assert.Empty(dynamicBone.m_Exclusions);
			Assert.Equal(DynamicBone.FreezeAxis.None, dynamicBone.m_FreezeAxis);
			return accessory;
		}

		[Fact]
		public void StartGivesBothSkinMaterialsTheGameShader()
		{
			// Skip(1) leaves out the default skin, whose materials Host creates without a shader.
			Assert.All(Skins.Skip(1), skin => Assert.Equal("HGStandard", skin.rendererInfos[0].defaultMaterial.shader?.name));
		}

		[Fact]
		public void CatalogAvailabilityRegistersBothSkinsOnCaptainBody()
		{
			var skins = Skins;
			Assert.Equal(new[] { "skinCaptainDefault", "YveltalCaptainSkin", "YveltalCaptainShinySkin" }, skins.Select(skin => skin.name));
			// Same rather than Equal: the catalog's entry for this body must be the very array
			// held by the model's controller.
			Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(CaptainBody)]);

			// Only the CaptainMesh objects carry renderers, in child order, so renderers[0] is
			// CaptainMesh0 and Skip(1) gives the six meshes that each Yveltal skin switches off.
			var renderers = Model(CaptainBody).GetComponentsInChildren<Renderer>(true);
			foreach (var (skin, token, material) in new[] { (skins[1], "GARRANEX_SKIN_YVELTALCAPTAINSKIN_NAME", "matYveltalCaptain"), (skins[2], "GARRANEX_SKIN_YVELTALCAPTAINSHINYSKIN_NAME", "matYveltalCaptainShiny") })
			{
				Assert.Equal(token, skin.nameToken);
				Assert.NotNull(skin.icon);
				Assert.Same(skins[0], Assert.Single(skin.baseSkins));
				// Order counts here, and the filter drops any activation with shouldActivate true,
				// so only the switched-off objects are compared.
				Assert.Equal(renderers.Skip(1).Select(renderer => renderer.gameObject), skin.gameObjectActivations.Where(activation => !activation.shouldActivate).Select(activation => activation.gameObject));
				Assert.Same(renderers[0], Assert.Single(skin.rendererInfos).renderer);
				Assert.Equal(material, skin.rendererInfos[0].defaultMaterial.name);
				Assert.Same(renderers[0], Assert.Single(skin.meshReplacements).renderer);
				Assert.Equal("Yveltal", skin.meshReplacements[0].mesh.name);
			}
		}

		[Fact]
		public void LoadedStringsShowBothSkinsAsYveltal()
		{
			var language = new Language();
			language.LoadStrings();
			Assert.Equal("Yveltal", language.GetLocalizedStringByToken("GARRANEX_SKIN_YVELTALCAPTAINSKIN_NAME"));
			Assert.Equal("Yveltal", language.GetLocalizedStringByToken("GARRANEX_SKIN_YVELTALCAPTAINSHINYSKIN_NAME"));
		}

		[Fact]
		public void YveltalSkinPutsTailAndFeelersOnWithTheirBonesSpliced()
		{
			var model = Model(Host.BuildCaptainBody());
			var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			// ToList copies the bones, so the inserts below build the expected order without
			// touching the renderer's own array.
			var bones = renderers[0].bones.ToList();
			var pelvis = bones.Single(bone => bone.name == "pelvis");
			var neck = bones.Single(bone => bone.name == "neck");

			Skins[1].Apply(model);

			// Each accessory must sit just before the bone that it hangs under. The first insert
			// moves neck from index 4 to 5, so the expected list becomes base, Tail1, pelvis,
			// stomach, chest, FeelerA1, neck, head.
			bones.Insert(bones.IndexOf(pelvis), Accessory(pelvis, "Tail1"));
			bones.Insert(bones.IndexOf(neck), Accessory(neck, "FeelerA1"));
			Assert.All(renderers, renderer => Assert.Equal(bones, renderer.bones));
		}

		[Fact]
		public void OtherSkinTakesAccessoriesOffAndRestoresTheBones()
		{
			var model = Model(Host.BuildCaptainBody());
			var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			var bones = renderers[0].bones;
			var pelvis = bones.Single(bone => bone.name == "pelvis");
			Skins[2].Apply(model);
			var tail = Accessory(pelvis, "Tail1");
			var dynamicBone = tail.GetComponent<DynamicBone>();
			// A second model wears the same skin, so the checks below can show that changing the
			// first model leaves this one alone.
			var other = Model(Host.BuildCaptainBody());
			Skins[2].Apply(other);
			var otherBones = other.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones;

			Skins[0].Apply(model);

			// These go through the implicit bool of UnityEngine.Object, which is false once
			// Destroy has marked the object.
			Assert.False(tail);
			Assert.False(dynamicBone);
			// After removal only stomach, the next bone of the chain, is left under pelvis.
			Assert.Equal(1, pelvis.childCount);
			Assert.All(renderers, renderer => Assert.Equal(bones, renderer.bones));
			Skins[1].Apply(model);
			Accessory(pelvis, "Tail1");
			Assert.Equal(otherBones, other.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones);
			Accessory(otherBones.Single(bone => bone.name == "pelvis"), "Tail1");
		}

		[Fact]
		public void DestroyedModelIsDroppedFromThePluginsRecords()
		{
			// The records are a private static dictionary, read through reflection, whose keys are
			// the model objects.
			var records = (IDictionary)typeof(CaptainYveltalPlugin).GetField("ModifiedObjects", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var destroyed = Model(Host.BuildCaptainBody());
			Skins[1].Apply(destroyed);
			// Destroy only marks the objects and detaches them, so the record is gone only after
			// the plug-in handles another Apply.
			UnityEngine.Object.Destroy(destroyed);

			Skins[0].Apply(Model(Host.BuildCaptainBody()));

			Assert.False(records.Contains(destroyed));
		}

		[Fact]
		public void ModelWithoutNeckLogsTheErrorAndStillRestoresTheBones()
		{
			var model = Model(Host.BuildCaptainBody());
			var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			var bones = renderers[0].bones;
			// The destroyed neck is detached from chest, so it cannot be found in the tree, while
			// the renderers' bone arrays still list it.
			UnityEngine.Object.Destroy(bones.Single(bone => bone.name == "neck").gameObject);
			var console = Console.Out;
			var log = new StringWriter();
			// The stub logger writes to the console, so output is captured, and finally restores
			// it even if Apply throws.
			Console.SetOut(log);
			try
			{
				Skins[1].Apply(model);
			}
			finally
			{
				Console.SetOut(console);
			}

			// This prefix is the stub's LogError format with the name from the plug-in's
			// BepInPlugin attribute.
			Assert.Contains("[Error  :CaptainYveltal]", log.ToString());
			// Even after the failed apply, the default skin must leave every renderer's bones as
			// they were at first.
			Skins[0].Apply(model);
			Assert.All(renderers, renderer => Assert.Equal(bones, renderer.bones));
		}
	}
}
