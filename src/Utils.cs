using UnityEngine;

namespace RuneFoxMods
{
	public static class Utils
	{
		/// <summary>
		/// The root itself or the first of its descendants, depth first, with the given name; null when there is none
		/// </summary>
		public static Transform FindChildInTree(Transform root, string name)
		{
			if (root.name == name)
				return root;
			for (int i = 0; i < root.childCount; i++)
			{
				var found = FindChildInTree(root.GetChild(i), name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// The name without the "(Clone)" that Instantiate appends
		/// </summary>
		public static string RemoveCloneNaming(string name)
		{
			return name.Replace("(Clone)", "");
		}
	}
}
