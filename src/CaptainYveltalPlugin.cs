/*
 * Adds two extra skins to the CaptainBody model and attaches physics-driven accessory prefabs to
 * the model's skeleton whenever one of those skins is applied. Start loads an embedded asset
 * bundle and installs hooks on SkinDef.Apply and Language.LoadStrings. It then waits for the body
 * catalog to build the two SkinDefs, and swaps the game's standard shader onto the skin materials.
 * Each SkinDef that is built successfully is registered in SkinDefs under its name token. The
 * SkinDef.Apply hook checks that dictionary. For a registered skin it clones each matching
 * template from ModificationList onto the model and records the copies in ModifiedObjects.
 * Applying any other skin to that model undoes the recorded copies in reverse order.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System.Linq;
using DynamicSkinBuilder;
using static RuneFoxMods.Utils;

namespace CaptainYveltal
{
	/// <summary>
	/// The GUID is how BepInEx tells plugins apart, so changing it makes the loader treat this as a
	/// different plugin.
	/// </summary>
	[BepInPlugin("com.GarraNex.CaptainYveltal", "CaptainYveltal", "1.0.0")]
	public class CaptainYveltalPlugin : BaseUnityPlugin
	{
		#region vars
		/// <summary>
		/// Loaded once in Start, before the body catalog callback and AfterStart are queued or run,
		/// because every prefab, material, mesh and icon below is read from this bundle.
		/// </summary>
		private static AssetBundle assetBundle;
		#endregion vars

		#region methods
		/// <summary>
		/// Describes one accessory prefab to hang under a named transform of a body whenever the
		/// skin with parentSkinToken is applied; the fields above the runtime block are
		/// configuration, the rest are written by ApplyModification.
		/// </summary>
		private class Modification
		{
			public string prefabpath;
			public string bodyname;
			/// <summary>
			/// Name of the transform searched for under the model object; the prefab instance, or
			/// its armature, is parented to it.
			/// </summary>
			public string parentname;
			public GameObject prefab;
			/// <summary>
			/// When true, the prefab's transforms are spliced into the bone arrays of the base
			/// skin's renderers, and the change is tracked on the stack so it can be reversed.
			/// </summary>
			public bool affectsbasemodel;
			public DynamicBoneData dynamicBoneData;
			/// <summary>
			/// Must equal a SkinDef nameToken for ApplySkinModifications to pick this entry.
			/// </summary>
			public string parentSkinToken;

			//Runtime variables
			public int boneIndex;
			/// <summary>
			/// boneIndex and boneCount record where the inserted bone range starts and how long it
			/// is, so clearModification can cut exactly that range back out.
			/// </summary>
			public int boneCount;
			public GameObject instance;
			public GameObject inst_armature;
			public DynamicBone inst_dynamicBone;
			/// <summary>
			/// Starts empty so a copy has a list even without DynamicBoneData; ApplyModification
			/// replaces the list rather than appending, so clones made with MemberwiseClone never
			/// write into a list shared with the template.
			/// </summary>
			public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();

			/// <summary>
			/// The prefab is loaded from the bundle at construction, so the bundle must already be
			/// loaded; a wrong path leaves prefab null and only logs a warning.
			/// </summary>
			public Modification(string PrefabPath, string ParentName, string BodyName, string ParentSkinToken, bool AffectsBaseModel, AssetBundle assetBundle)
			{
				bodyname = BodyName;
				prefabpath = PrefabPath;
				parentname = ParentName;
				parentSkinToken = ParentSkinToken;
				affectsbasemodel = AffectsBaseModel;
				prefab = assetBundle.LoadAsset<GameObject>(prefabpath);

				if (prefab == null)
					UnityEngine.Debug.LogWarning("Asset at " + PrefabPath + " was not loaded");
			}

			/// <summary>
			/// A copy whose runtime variables belong to the one model object it is applied to
			/// </summary>
			public Modification CopyForModel()
			{
				// MemberwiseClone is shallow: the prefab and DynamicBoneData stay shared with the
				// template, while runtime fields that ApplyModification assigns land only on the
				// copy, leaving the template in ModificationList untouched.
				return (Modification)MemberwiseClone();
			}
		}

		//skin mods that have been applied to our current model
		private class AppliedModifications
		{
			/// <summary>
			/// Last-in-first-out so ranges come out in reverse insertion order: tail inserted at 10
			/// (3 bones), then feeler at 5 (2 bones); removing feeler (5,2) first restores the list
			/// the tail index 10 was recorded against.
			/// </summary>
			public Stack<Modification> BaseModelModifications = new Stack<Modification>();
			/// <summary>
			/// Receives every applied modification, including those also pushed on
			/// BaseModelModifications.
			/// </summary>
			public List<Modification> OtherModifications = new List<Modification>();
		}

		//custom class to keep track of DynamicBone settings
		private class DynamicBoneData
		{
			/// <summary>
			/// Settings copied field by field onto a new DynamicBone; m_Root and m_Exclusions are
			/// transform names resolved under the accessory armature at apply time.
			/// </summary>
			public string m_Root;
			public float m_Damping;
			public AnimationCurve m_DampingDistrib;
			public float m_Elasticity;
			public AnimationCurve m_ElasticityDistrib;
			public float m_Stiffness;
			public AnimationCurve m_StiffnessDistrib;
			public float m_Inert;
			public AnimationCurve m_InertDistrib;
			public float m_Radius;
			public AnimationCurve m_RadiusDistrib;
			public float m_EndLength;
			public Vector3 m_EndOffset;
			public Vector3 m_Gravity;
			public Vector3 m_Force;
			public List<DynamicBoneColliderData> m_Colliders;
			public List<string> m_Exclusions;
			public DynamicBone.FreezeAxis m_FreezeAxis;

			public DynamicBoneData(string root,
				float damping, AnimationCurve damping_dist,
				float elasticity, AnimationCurve elasticity_dist,
				float stiffness, AnimationCurve stiffness_dist,
				float inert, AnimationCurve inert_dist,
				float radius, AnimationCurve radius_dist,
				float end_length, Vector3 end_offset,
				Vector3 gravity, Vector3 force,
				List<DynamicBoneColliderData> colliders, List<string> exclusions,
				DynamicBone.FreezeAxis freeze_axis)
			{
				m_Root = root;
				m_Damping = damping;
				m_DampingDistrib = damping_dist;
				m_Elasticity = elasticity;
				m_ElasticityDistrib = elasticity_dist;
				m_Stiffness = stiffness;
				m_StiffnessDistrib = stiffness_dist;
				m_Inert = inert;
				m_InertDistrib = inert_dist;
				m_Radius = radius;
				m_RadiusDistrib = radius_dist;
				m_EndLength = end_length;
				m_EndOffset = end_offset;
				m_Gravity = gravity;
				m_Force = force;
				m_Colliders = colliders;
				m_Exclusions = exclusions;
				m_FreezeAxis = freeze_axis;
			}
		}

		/// <summary>
		/// Collider settings plus the name of the body transform the collider component is added
		/// to; the collider lives on the body, not on the accessory.
		/// </summary>
		private class DynamicBoneColliderData
		{
			public string m_parent_name;
			public DynamicBoneCollider.Direction m_Direction;
			public Vector3 m_Center;
			public DynamicBoneCollider.Bound m_Bound;
			public float m_Radius;
			public float m_Height;

			public DynamicBoneColliderData(string parent_name, DynamicBoneCollider.Direction direction, Vector3 Center, DynamicBoneCollider.Bound bound, float radius, float height)
			{
				m_parent_name = parent_name;
				m_Direction = direction;
				m_Center = Center;
				m_Bound = bound;
				m_Radius = radius;
				m_Height = height;
			}
		}
	   
		/// <summary>
		/// Assigned in Start; InstanceLogger is null until then, so the logging calls below assume
		/// Start has run.
		/// </summary>
		internal static CaptainYveltalPlugin Instance { get; private set; }
		internal static ManualLogSource InstanceLogger => Instance?.Logger;

		/// <summary>
		/// Templates only, one per skin and accessory; each model gets a copy from CopyForModel.
		/// </summary>
		Modification YveltalCaptainSkinTail1Modification;
		Modification YveltalCaptainSkinFeelerA1Modification;
		Modification YveltalCaptainShinySkinTail1Modification;
		Modification YveltalCaptainShinySkinFeelerA1Modification;
		
		//listing every modification
		static List<Modification> ModificationList = new List<Modification>();

		//listing every skindef
		public static Dictionary<string, SkinDef> SkinDefs = new Dictionary<string, SkinDef>();
		
		//dictionary of all the objects that have been modified (and what has been applied to them)
		private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();
		
		/// <summary>
		/// Keeps a reference to each bundle material whose shader was swapped in
		/// LoadMaterialsWithReplacedShader.
		/// </summary>
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();

		void Start()
        {
			Instance = this;
			// Installs the SkinDef.Apply hook before any skin is built or applied.
			BeforeStart();

            // The manifest resource name must match the embedded bundle's logical name, or
            // GetManifestResourceStream returns null and the bundle fails to load.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CaptainYveltal.garranexcaptainyveltal"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Skins can only be added once the catalog can resolve body prefabs; the bundle is
            // loaded just before, because BodyCatalogInit reads icons, materials and meshes from
            // it.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // MonoMod hook so the display names below are set each time language strings are
            // loaded.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)),
				(Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();

			AfterStart();

        }

		/// <summary>
		/// Steps to complete before everything starts up
		/// </summary>
		private void BeforeStart()
		{
			Instance = this; //setup Plugin Singleton

			// The detour target must keep SkinDefApply's (orig, self, modelObject) signature;
			// GetMethod needs NonPublic | Static because SkinDefApply is private static.
			new Hook(
			typeof(SkinDef).GetMethod("Apply"),
			typeof(CaptainYveltalPlugin).GetMethod(nameof(SkinDefApply), BindingFlags.NonPublic | BindingFlags.Static)
			).Apply();
		}

		/// <summary>
		/// Steps to complete after everything starts up
		/// </summary>
		private void AfterStart()
		{

			// Each skin gets its own Modification objects even when the prefab is shared, because
			// the runtime fields (instance, bone range, colliders) are written per Modification;
			// each model object they are applied to gets its own copy.
			YveltalCaptainSkinTail1Modification = new Modification("Tail1.prefab", "pelvis", "CaptainBody", "GARRANEX_SKIN_YVELTALCAPTAINSKIN_NAME", true, assetBundle); //Make sure Tail1 is there
			YveltalCaptainSkinFeelerA1Modification = new Modification("FeelerA1.prefab", "neck", "CaptainBody", "GARRANEX_SKIN_YVELTALCAPTAINSKIN_NAME", true, assetBundle); //Make sure FeelerA1 is there
			YveltalCaptainShinySkinTail1Modification = new Modification("Tail1.prefab", "pelvis", "CaptainBody", "GARRANEX_SKIN_YVELTALCAPTAINSHINYSKIN_NAME", true, assetBundle); //Make sure Tail1 is there
			YveltalCaptainShinySkinFeelerA1Modification = new Modification("FeelerA1.prefab", "neck", "CaptainBody", "GARRANEX_SKIN_YVELTALCAPTAINSHINYSKIN_NAME", true, assetBundle); //Make sure FeelerA1 is there

			// Argument order: root name, damping 0.2, elasticity 0.05, stiffness 0.7, inertia 0.5,
			// radius 0.15 (no distribution curves), end length 0, zero end offset, gravity
			// (0,-0.002,0), force (0,-0.005,0), no colliders, no exclusions, no axis frozen; each
			// Modification gets its own instance.
			YveltalCaptainSkinTail1Modification.dynamicBoneData = new DynamicBoneData("Tail1", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, -0.005f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
			YveltalCaptainSkinFeelerA1Modification.dynamicBoneData = new DynamicBoneData("FeelerA1", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, -0.005f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
			YveltalCaptainShinySkinTail1Modification.dynamicBoneData = new DynamicBoneData("Tail1", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, -0.005f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
			YveltalCaptainShinySkinFeelerA1Modification.dynamicBoneData = new DynamicBoneData("FeelerA1", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, -0.005f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);

			// List order is application order: for either skin the tail is applied before the
			// feelers, so the feelers' bone range is the first to be removed.
			ModificationList.Add(YveltalCaptainSkinTail1Modification);
			ModificationList.Add(YveltalCaptainSkinFeelerA1Modification);
			ModificationList.Add(YveltalCaptainShinySkinTail1Modification);
			ModificationList.Add(YveltalCaptainShinySkinFeelerA1Modification);
		}

		

        /// <summary>
        /// Assigns the game's standard shader to the skin materials
        /// </summary>
        private static void ReplaceShaders()
        {
			// Both the normal and shiny materials get the shader before the skins reference them.
			LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/YveltalCaptain/matYveltalCaptain.mat", "Assets/Resources/YveltalCaptain/matYveltalCaptainShiny.mat");
		}

        /// <summary>
        /// Blocks on the Addressables load via WaitForCompletion; a material path missing from the
        /// bundle yields null and throws when its shader is set.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{
			var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
			foreach (string materialPath in materialPaths)
			{
				var material = assetBundle.LoadAsset<Material>(materialPath);
				material.shader = shader;

				materialsWithRoRShader.Add(material);
			}
		}

        /// <summary>
        /// The original runs first so these tokens are written after the loaded strings; both skins
        /// show the same name.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("GARRANEX_SKIN_YVELTALCAPTAINSKIN_NAME", "Yveltal");
            self.SetStringByToken("GARRANEX_SKIN_YVELTALCAPTAINSHINYSKIN_NAME", "Yveltal");
        }

		static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
			return;
        }

		private static void BodyCatalogInit()
        {
            // ScriptableObject.CreateInstance runs Awake immediately, before the skin's fields are
            // filled in, so Awake is suppressed only around the two builder calls and then
            // restored.
            var skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AddCaptainBodyYveltalCaptainSkinSkin();
            AddCaptainBodyYveltalCaptainShinySkinSkin();

            HookEndpointManager.Remove(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

		/// <summary>
		/// Dictionary.Add throws on a repeated name token; that happens inside the builder's try,
		/// so a second registration is logged as a failure.
		/// </summary>
		private static void CaptainBodyYveltalCaptainSkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			SkinDefs.Add(skinDef.nameToken, skinDef);
		}

		/// <summary>
		/// Builds the normal skin for CaptainBody. Each field is set through TryCatchThrow so a
		/// failure carries the field's label. The skin is appended to the model's skin controller
		/// and the catalog. It is registered in SkinDefs last, so SkinDefApply reacts only to a
		/// skin that was fully added.
		/// </summary>
		private static void AddCaptainBodyYveltalCaptainSkinSkin()
		{
			string bodyName = "CaptainBody";
			string skinName = "YveltalCaptainSkin";

			try
			{
				// An unknown body name gives null here and a NullReferenceException on the next
				// line, caught below with no inner exception.
				var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
				var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				var modelTransform = modelLocator.modelTransform;

				var model = modelTransform.gameObject;
				var skinController = model.GetComponent<ModelSkinController>();
				// Includes inactive renderers so the fixed indices 0 to 6 below refer to the
				// model's full child order; index 0 gets the new mesh and material and 1 to 6 are
				// switched off.
				var renderers = model.GetComponentsInChildren<Renderer>(true);
				var skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\CaptainYveltal\\Icons\\YveltalCaptainSkinIcon.png"));
				skin.name = skinName;
				skin.nameToken = "GARRANEX_SKIN_YVELTALCAPTAINSKIN_NAME";
				skin.rootObject = model;

				// Uses the controller's first skin as the base, so this skin starts from its
				// settings and overrides them.
				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
				{
					skinController.skins[0]
				});

				// Leaves the skin without an unlockable.
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
				{
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[1].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[2].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[3].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[4].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[5].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[6].gameObject,
						shouldActivate = false
					}
				});
				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/YveltalCaptain/matYveltalCaptain.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[0]
					}
				});
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\CaptainYveltal\\Meshes\\Yveltal.mesh"),
						renderer = renderers[0]
					}
				});
				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				// Array.Resize allocates a new array, so the catalog's entry for the body is
				// reassigned below to point at it rather than at the old, shorter array.
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;

				var body = BodyCatalog.FindBodyIndex(bodyPrefab);
				BodyCatalog.skins[(int)body] = skinController.skins;

				// Registration happens only after every step above succeeded.
				CaptainBodyYveltalCaptainSkinSkinAdded(skin, bodyPrefab);
			}
			catch (Exception ex)
			{
				// ex.Message is the TryCatchThrow label naming the field that failed, and the
				// inner exception holds the real error.
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
				InstanceLogger.LogError(ex.InnerException);
			}
		}

		/// <summary>
		/// Same registration as the normal skin, keyed by the shiny skin's token.
		/// </summary>
		private static void CaptainBodyYveltalCaptainShinySkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			SkinDefs.Add(skinDef.nameToken, skinDef);
		}

		/// <summary>
		/// Builds the shiny skin for CaptainBody in the same way as the normal skin; only the icon,
		/// name, token and default material differ, and the same mesh is used.
		/// </summary>
		private static void AddCaptainBodyYveltalCaptainShinySkinSkin()
		{
			string bodyName = "CaptainBody";
			string skinName = "YveltalCaptainShinySkin";

			try
			{
				var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
				var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				var modelTransform = modelLocator.modelTransform;

				var model = modelTransform.gameObject;
				var skinController = model.GetComponent<ModelSkinController>();
				// The same fixed renderer indices as the normal skin are hidden or replaced, so
				// both skins change the same parts of the model.
				var renderers = model.GetComponentsInChildren<Renderer>(true);
				var skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\CaptainYveltal\\Icons\\YveltalCaptainShinySkinIcon.png"));
				skin.name = skinName;
				skin.nameToken = "GARRANEX_SKIN_YVELTALCAPTAINSHINYSKIN_NAME";
				skin.rootObject = model;

				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
				{
					skinController.skins[0]
				});

				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
				{
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[1].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[2].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[3].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[4].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[5].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[6].gameObject,
						shouldActivate = false
					}
				});
				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						// The shiny material had the game shader assigned in ReplaceShaders.
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/YveltalCaptain/matYveltalCaptainShiny.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[0]
					}
				});
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\CaptainYveltal\\Meshes\\Yveltal.mesh"),
						renderer = renderers[0]
					}
				});
				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;

				// Reassigned after the second resize too, so the catalog holds the array
				// containing both new skins.
				var body = BodyCatalog.FindBodyIndex(bodyPrefab);
				BodyCatalog.skins[(int)body] = skinController.skins;

				CaptainBodyYveltalCaptainShinySkinSkinAdded(skin, bodyPrefab);
			}
			catch (Exception ex)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
				InstanceLogger.LogError(ex.InnerException);
			}
		}

		/// <summary>
		/// Rethrows any failure wrapped in a new exception whose message is the label, which the
		/// builders' catch logs as the field causing the issue; a null action does nothing.
		/// </summary>
		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				throw new Exception(message, ex);
			}
		}

		#region Accessory Hooks

		/// <summary>
		/// A hook to enable skins to have accessories that require modifications to the player model's skeleton.
		/// </summary>
		private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
		{
			// The original apply runs first, so accessories are added on top of the finished base
			// skin.
			orig(self, modelObject);

			// Purged before the lookup so a destroyed model's entry is never reused.
			RemoveInvalidModelObjects();

			AppliedModifications modifications; //keep track of the applied modifications
			// Leaves modifications null when this model has no recorded accessories.
			ModifiedObjects.TryGetValue(modelObject, out modifications);


			try
			{
				//if the skin being applied is not one our skin defs, then remove existing modifications to the base body
				if (!SkinDefs.ContainsKey(self.nameToken))
				{
					// A model changing to an unregistered skin loses all accessories and its
					// dictionary entry.
					if (modifications != null)
					{
						ClearSkinModifications(modelObject, modifications);
					}
					return;
				}

				//have we modified this instance of the base after loading the mod?
				if (modifications == null)
				{
					// Only reached when the model has no entry, so applying a second registered
					// skin to a model that already has accessories adds nothing.
					modifications = new AppliedModifications();
					ModifiedObjects.Add(modelObject, modifications);

					ApplySkinModifications(self, modelObject, modifications);
				}

			}
			catch (Exception ex)
			{
				InstanceLogger.LogWarning("An error occured while adding accessories to a skin");
				InstanceLogger.LogError(ex);
			}
		}

		/// <summary>
		/// Removes null references in the modified objects dictionary (necessary to prevent memory leaks)
		/// </summary>
		private static void RemoveInvalidModelObjects()
		{
			// Unity's overloaded bool makes a destroyed GameObject test false; ToList snapshots
			// the keys so the dictionary is not changed while being enumerated.
			var invalidModelObjects = ModifiedObjects.Keys.Where(el => !el);
			foreach (var invalidKey in invalidModelObjects.ToList())
			{
				ModifiedObjects.Remove(invalidKey);
			}
		}

		/// <summary>
		/// Helper method for removing all skin modifications from a modelObject
		/// </summary>
		private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
		{
			// Stack entries are undone first, newest first, so each stored boneIndex matches the
			// bone list it was recorded against; clearModification also drops each from
			// OtherModifications.
			while (modifications.BaseModelModifications.Count > 0)
			{
				var modification = modifications.BaseModelModifications.Pop();
				clearModification(modification, modelObject, modifications);
			}

			// Ends because clearModification removes element 0 from the list on each pass.
			while (modifications.OtherModifications.Count > 0)
			{
				clearModification(modifications.OtherModifications[0], modelObject, modifications);
			}

			// Dropping the entry lets the next registered skin applied to this model rebuild its
			// accessories.
			ModifiedObjects.Remove(modelObject);
		}

		static GameObject lastModelObject = null;
		
		/// <summary>
		/// Helper for applying modifications on a specific model object
		/// </summary>
		private static void ApplySkinModifications(SkinDef skindef, GameObject modelObject, AppliedModifications modifications)
		{
			// ApplyModification resizes this component's baseRendererInfos, so the model object
			// must carry a CharacterModel.
			var characterModel = modelObject.GetComponent<CharacterModel>();
			lastModelObject = modelObject;

			foreach (var modification in ModificationList)
			{
				// A fresh copy per model keeps the templates' runtime fields clean and gives each
				// model its own instance, bone range and colliders.
				if (modification.parentSkinToken == skindef.nameToken)
					ApplyModification(modelObject, characterModel, modification.CopyForModel(), modifications);
			}
		}

		/// <summary>Does the meat of the work to add a accessory to the appropriate modelObject</summary>
		private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
		{
			// The accessory attaches under this transform, found by name anywhere in the model's
			// tree.
			var parent = FindChildInTree(modelObject.transform, modification.parentname);
			GameObject newInstance;
			SkinnedMeshRenderer[] renderers;

			if (modification.affectsbasemodel)
			{
				// The instance sits directly under the bone and serves as its own armature.
				newInstance = GameObject.Instantiate(modification.prefab, parent);
				newInstance.name = RemoveCloneNaming(newInstance.name); //cancels out Unity instantiation naming
				modification.instance = newInstance; //keep track of this new object
				modification.inst_armature = newInstance; //track the armature too

				//extend the bones of the base skin's skinned mesh renderer
				var baseRenderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
				// Worked example: 40 bones, FindBoneIndex gives 12 and the prefab yields 3
				// transforms; they fill 12 to 14, the old bone at 12 moves to 15, and boneIndex 12
				// with boneCount 3 is stored for removal.
				var bonelist = baseRenderers[0].bones.ToList(); //assume all renderers have the same bones
				var index = DynamicSkinHelpers.FindBoneIndex(parent, bonelist);
				var boneExtension = DynamicSkinHelpers.BoneArrayBuilder(modification.instance.transform);

				bonelist.InsertRange(index, boneExtension);
				modification.boneIndex = index;
				modification.boneCount = boneExtension.Length;

				foreach (var renderer in baseRenderers)
				{
					// Every base renderer receives the same extended list, each as its own array.
					renderer.bones = bonelist.ToArray();
				}

				//keep track of the this modification
				modifications.BaseModelModifications.Push(modification);
			}
			else
			{
				// The instance stays under the model root and only its armature is moved under the
				// bone.
				newInstance = GameObject.Instantiate(modification.prefab, modelObject.transform);
				newInstance.name = RemoveCloneNaming(newInstance.name); //cancels out Unity instantiation naming
				modification.instance = newInstance;

				//get the armature
				var extra_transform = DynamicSkinHelpers.GetArmature(newInstance);
				// worldPositionStays false keeps the armature's local position and rotation, now
				// relative to the bone.
				extra_transform.transform.SetParent(parent, false); //set to appropriate position on the body
				modification.inst_armature = extra_transform.gameObject;
			}

			modification.instance = newInstance; //track the new instance of the modification

			//add in a dynamic bone if one exists
			if (modification.dynamicBoneData != null)
			{
				//add in a fresh new dynamic bone component
				var DB = modification.instance.AddComponent<DynamicBone>(); //add the DynamicBone Component
				// Tracked so clearModification can destroy the component; it stays null when there
				// is no DynamicBoneData.
				modification.inst_dynamicBone = DB; //track the instance of it

				var tempColliders = new List<DynamicBoneCollider>();
				foreach (var colliderdata in modification.dynamicBoneData.m_Colliders)
				{
					// Colliders are added to body transforms outside the instance, so destroying
					// the instance would not remove them; the list below tracks them.
					var collider_parent_transform = FindChildInTree(modelObject.transform, colliderdata.m_parent_name);
					var new_DB_Collider = collider_parent_transform.gameObject.AddComponent<DynamicBoneCollider>();
					new_DB_Collider.m_Direction = colliderdata.m_Direction;
					new_DB_Collider.m_Center = colliderdata.m_Center;
					new_DB_Collider.m_Bound = colliderdata.m_Bound;
					new_DB_Collider.m_Radius = colliderdata.m_Radius;
					new_DB_Collider.m_Height = colliderdata.m_Height;

					tempColliders.Add(new_DB_Collider);
				}
				modification.inst_DB_colliders = tempColliders; //track colliders we add

				//DynamicBone setup
				var DBRoot = FindChildInTree(modification.inst_armature.transform, modification.dynamicBoneData.m_Root);
				// The root is looked up under the armature, not the body.
				DB.m_Root = DBRoot;
				DB.m_Damping = modification.dynamicBoneData.m_Damping;
				DB.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
				DB.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
				DB.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
				DB.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
				DB.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
				DB.m_Inert = modification.dynamicBoneData.m_Inert;
				DB.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
				DB.m_Radius = modification.dynamicBoneData.m_Radius;
				DB.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
				DB.m_EndLength = modification.dynamicBoneData.m_EndLength;
				DB.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
				DB.m_Gravity = modification.dynamicBoneData.m_Gravity;
				DB.m_Force = modification.dynamicBoneData.m_Force;

				DB.m_Colliders = tempColliders; //list of DynamicBoneColliders that you assigned to the transforms earlier

				DB.m_Exclusions = new List<Transform>(); //initialize just in case there are no exclusions
				foreach (var exclusionString in modification.dynamicBoneData.m_Exclusions)
				{
					// Exclusion names are resolved under the root; a name not found is skipped
					// with a warning.
					var exclusion = FindChildInTree(DBRoot, exclusionString);
					if (exclusion != null)
						DB.m_Exclusions.Add(exclusion);
					else
						UnityEngine.Debug.LogWarning("Tried to exclude a transform that could not be found");
				}

				DB.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;
			}

			//get the renderers related to our extra asset
			renderers = newInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true);

			//expand the renders array on the base Modelobject's CharacterModel component
			Array.Resize(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + renderers.Length);
			if (renderers.Length > 0)
			{
				// Worked example: 10 existing infos and 2 renderers give 12 slots; counter 2 fills
				// slot 10 with renderers[0], counter 1 fills slot 11 with renderers[1], matching
				// accessoryRenderer each time.
				var rendererCounter = renderers.Length;
				foreach (var accessoryRenderer in renderers)
				{
					//Populate the new array with information
					characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - rendererCounter] = new CharacterModel.RendererInfo()
					{
						renderer = renderers[renderers.Length - rendererCounter],
						ignoreOverlays = false,
						defaultShadowCastingMode = ShadowCastingMode.On,
						defaultMaterial = accessoryRenderer.sharedMaterial
					};
					rendererCounter--;
				}
			}

			//finalize that this modification has been applied to a modelObject
			modifications.OtherModifications.Add(modification);
		}

		/// <summary>
		/// Undoes one applied modification: collider components on the body are destroyed, its bone
		/// range is cut from the base renderers, and its objects are destroyed; Unity's Destroy
		/// takes effect at the end of the frame.
		/// </summary>
		private static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
		{
			//clear out skin related components
			if (modification.inst_DB_colliders != null)
			{
				foreach (var DB_Collider in modification.inst_DB_colliders)
				{
					GameObject.Destroy(DB_Collider);
				}
			}

			//clear out bone extension related here
			if (modification.affectsbasemodel)
			{
				var baseRenderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
				var bonelist = baseRenderers[0].bones.ToList(); //assume all renderers have the same bones
				// Valid only while later insertions have already been removed, which the stack
				// order in ClearSkinModifications guarantees.
				bonelist.RemoveRange(modification.boneIndex, modification.boneCount);

				foreach (var renderer in baseRenderers)
				{
					renderer.bones = bonelist.ToArray();
				}
			}

			GameObject.Destroy(modification.inst_dynamicBone);
			GameObject.Destroy(modification.inst_armature);
			GameObject.Destroy(modification.instance);
			// Drops the modification from the list; a false result means it was not tracked there,
			// which is only logged.
			if (!modifications.OtherModifications.Remove(modification))
				InstanceLogger.LogError("Skin Modification was not removed");
		}
		#endregion Accessory Hooks

		#endregion methods
	}
}
