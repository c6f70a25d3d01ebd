// The start: runs the host's part, then applies the skins named on the command line to the Captain
// model and prints what each one did.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using static RuneFoxMods.Utils;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// Host.Start adds the plug-in and fills the catalog, and the skins are read from the
			// model only afterwards, so the list includes any skins that were added during
			// startup.
			var body = Host.Start();
			var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
			var skins = model.GetComponent<ModelSkinController>().skins;
			foreach (var skin in skins)
			{
				var rendererInfo = skin.rendererInfos[0];
				// Only renderer 0 and mesh replacement 0 of each skin are shown. A token with no
				// loaded string prints as itself, and a material with no shader prints "(none)".
				Console.WriteLine($"skin {skin.name}: token {skin.nameToken}, shown as \"{Host.Language.GetLocalizedStringByToken(skin.nameToken)}\", renderer 0: material {rendererInfo.defaultMaterial?.name} with shader {rendererInfo.defaultMaterial?.shader?.name ?? "(none)"}, mesh {skin.meshReplacements[0].mesh?.name}");
			}

			// With no arguments, the Yveltal skin is applied and then the default one, so the run
			// shows the accessories put on and then taken off.
			foreach (var skinName in args.Length > 0 ? args : new[] { "YveltalCaptainSkin", "skinCaptainDefault" })
			{
				// Names must match exactly, and a name that is not found is reported and skipped.
				var skin = skins.FirstOrDefault(candidate => candidate.name == skinName);
				if (skin == null)
				{
					Console.WriteLine($"no skin named {skinName}");
					continue;
				}
				skin.Apply(model);
				// Inactive renderers are included so that switched-off meshes are still found, and
				// only those whose objects are active are listed.
				var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
				Console.WriteLine($"applied {skinName}: active renderers {string.Join(", ", renderers.Where(renderer => renderer.gameObject.activeSelf).Select(renderer => renderer.name))}; renderer 0: mesh {renderers[0].sharedMesh?.name}, material {renderers[0].sharedMaterial?.name}");
				foreach (var boneName in new[] { "pelvis", "neck" })
				{
					var bone = FindChildInTree(model.transform, boneName);
					for (int i = 0; i < bone.childCount; i++)
					{
						var child = bone.GetChild(i);
						var dynamicBone = child.GetComponent<DynamicBone>();
						// Children without a DynamicBone, such as stomach under pelvis, print just
						// their name.
						Console.WriteLine($"  under {boneName}: {child.name}" + (dynamicBone == null ? "" : $" with DynamicBone root {dynamicBone.m_Root?.name}, damping {dynamicBone.m_Damping}, elasticity {dynamicBone.m_Elasticity}, stiffness {dynamicBone.m_Stiffness}, inert {dynamicBone.m_Inert}, radius {dynamicBone.m_Radius}, end length {dynamicBone.m_EndLength}, end offset {dynamicBone.m_EndOffset}, gravity {dynamicBone.m_Gravity}, force {dynamicBone.m_Force}, colliders {dynamicBone.m_Colliders.Count}, exclusions {dynamicBone.m_Exclusions.Count}, freeze axis {dynamicBone.m_FreezeAxis}"));
					}
				}
				// Spliced bones show here ahead of the bone that they hang under, for example
				// base, Tail1, pelvis, stomach, chest, FeelerA1, neck, head.
				Console.WriteLine("  renderer 0 bones: " + string.Join(", ", renderers[0].bones.Select(bone => bone.name)));
			}
		}
	}
}
