// Stand-in for the game's own assembly (namespace RoR2), which is not on these machines: only
// the members that the plug-in and example/ call. The game's content and string files are not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
	public class SkinDef : ScriptableObject
	{
		public Sprite icon;
		public string nameToken;
		public GameObject rootObject;
		public SkinDef[] baseSkins;
		public UnlockableDef unlockableDef;
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;

		public struct GameObjectActivation
		{
			public GameObject gameObject;
			public bool shouldActivate;
		}

		public struct MeshReplacement
		{
			public Mesh mesh;
			public Renderer renderer;
		}

		public struct MinionSkinReplacement
		{
		}

		public struct ProjectileGhostReplacement
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Awake()
		{
		}

		/// <summary>
		/// Applies the activations, meshes and materials to the objects that the skin names.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Apply(GameObject modelObject)
		{
			foreach (var activation in gameObjectActivations)
			{
				activation.gameObject.SetActive(activation.shouldActivate);
			}
			foreach (var replacement in meshReplacements)
			{
				((SkinnedMeshRenderer)replacement.renderer).sharedMesh = replacement.mesh;
			}
			foreach (var rendererInfo in rendererInfos)
			{
				rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
			}
		}
	}

	public class UnlockableDef : ScriptableObject
	{
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins;
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class CharacterModel : MonoBehaviour
	{
		public RendererInfo[] baseRendererInfos = new RendererInfo[0];

		public struct RendererInfo
		{
			public Renderer renderer;
			public Material defaultMaterial;
			public ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
		}
	}

	public enum BodyIndex
	{
		None = -1
	}

	public class ResourceAvailability
	{
		private readonly List<Action> waiting = new List<Action>();
		private bool available;

		/// <summary>
		/// Runs the action now if the resource is available, else once it becomes so.
		/// </summary>
		public void CallWhenAvailable(Action action)
		{
			if (available)
				action();
			else
				waiting.Add(action);
		}

		public void MakeAvailable()
		{
			available = true;
			foreach (var action in waiting)
			{
				action();
			}
			waiting.Clear();
		}
	}

	public static class BodyCatalog
	{
		private static GameObject[] bodyPrefabs = new GameObject[0];

		public static readonly ResourceAvailability availability = new ResourceAvailability();

		public static SkinDef[][] skins = new SkinDef[0][];

		/// <summary>
		/// For the host: sets the body prefabs, takes each body's skins from its model, and makes the catalog available.
		/// </summary>
		public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
		{
			bodyPrefabs = newBodyPrefabs;
			skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins).ToArray();
			availability.MakeAvailable();
		}

		public static GameObject FindBodyPrefab(string bodyName)
		{
			return bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
		}

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
		{
			return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
		}
	}

	public class Language
	{
		private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

		/// <summary>
		/// The game's string files are not here, so loading starts from none.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings()
		{
			strings.Clear();
		}

		public void SetStringByToken(string token, string localizedString)
		{
			strings[token] = localizedString;
		}

		/// <summary>
		/// For the host: the token's string, or the token itself when it has none.
		/// </summary>
		public string GetLocalizedStringByToken(string token)
		{
			return strings.TryGetValue(token, out var localizedString) ? localizedString : token;
		}
	}
}
