// Does the host's part, as the game and the loader would: builds a Captain body, lets the loader
// add the plug-in, fills the body catalog and loads the strings.
using System.Linq;
using CaptainYveltal;
using RoR2;
using UnityEngine;

namespace Example
{
	public static class Host
	{
		private static readonly string[] BoneNames = { "base", "pelvis", "stomach", "chest", "neck", "head" };

		public static Language Language { get; } = new Language();

		/// <summary>
		/// Starts the plug-in and hands it a CaptainBody, which is returned
		/// </summary>
		public static GameObject Start()
		{
			var body = BuildCaptainBody();
			new GameObject("BepInEx_Manager").AddComponent<CaptainYveltalPlugin>();
			BodyCatalog.SetBodyPrefabs(new[] { body });
			Language.LoadStrings();
			return body;
		}

		/// <summary>
		/// A CaptainBody whose model has a chain of bones and seven skinned renderers, with a default skin
		/// </summary>
		public static GameObject BuildCaptainBody()
		{
			var body = new GameObject("CaptainBody");
			var model = new GameObject("mdlCaptain");
			model.transform.SetParent(body.transform, false);
			body.AddComponent<ModelLocator>().modelTransform = model.transform;
			var characterModel = model.AddComponent<CharacterModel>();

			var bone = model.transform;
			foreach (var boneName in BoneNames)
			{
				var child = new GameObject(boneName).transform;
				child.SetParent(bone, false);
				bone = child;
			}
			var bones = model.transform.GetChild(0).gameObject.GetComponentsInChildren<Transform>(true);

			var skin = ScriptableObject.CreateInstance<SkinDef>();
			skin.name = "skinCaptainDefault";
			skin.nameToken = "CAPTAIN_SKIN_DEFAULT_NAME";
			skin.rootObject = model;
			for (int i = 0; i < 7; i++)
			{
				var renderer = new GameObject("CaptainMesh" + i).AddComponent<SkinnedMeshRenderer>();
				renderer.transform.SetParent(model.transform, false);
				renderer.bones = bones;
				renderer.sharedMesh = new Mesh { name = "meshCaptain" + i };
				renderer.sharedMaterial = new Material { name = "matCaptain" + i };
			}
			var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			characterModel.baseRendererInfos = renderers.Select(renderer => new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial }).ToArray();
			skin.rendererInfos = characterModel.baseRendererInfos.ToArray();
			skin.meshReplacements = renderers.Select(renderer => new SkinDef.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh }).ToArray();
			skin.gameObjectActivations = renderers.Skip(1).Select(renderer => new SkinDef.GameObjectActivation { gameObject = renderer.gameObject, shouldActivate = true }).ToArray();
			model.AddComponent<ModelSkinController>().skins = new[] { skin };
			return body;
		}
	}
}
