using System.Collections.Generic;
using UnityEngine;

namespace DynamicSkinBuilder
{
	public static class DynamicSkinHelpers
	{
		/// <summary>
		/// The body's own skinned renderers: those on the model object's direct children
		/// </summary>
		public static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject modelObject)
		{
			var renderers = new List<SkinnedMeshRenderer>();
			for (int i = 0; i < modelObject.transform.childCount; i++)
			{
				var renderer = modelObject.transform.GetChild(i).GetComponent<SkinnedMeshRenderer>();
				if (renderer != null)
					renderers.Add(renderer);
			}
			return renderers.ToArray();
		}

		/// <summary>
		/// The position of the bone in the list, -1 when it is not there
		/// </summary>
		public static int FindBoneIndex(Transform bone, List<Transform> bones)
		{
			return bones.IndexOf(bone);
		}

		/// <summary>
		/// The root and all of its descendants, each parent before its children
		/// </summary>
		public static Transform[] BoneArrayBuilder(Transform root)
		{
			var bones = new List<Transform> { root };
			for (int i = 0; i < root.childCount; i++)
			{
				bones.AddRange(BoneArrayBuilder(root.GetChild(i)));
			}
			return bones.ToArray();
		}

		/// <summary>
		/// The part of an accessory that holds its bones: the instance's first child that has no Renderer
		/// </summary>
		public static Transform GetArmature(GameObject instance)
		{
			for (int i = 0; i < instance.transform.childCount; i++)
			{
				var child = instance.transform.GetChild(i);
				if (child.GetComponent<Renderer>() == null)
					return child;
			}
			return null;
		}
	}
}
