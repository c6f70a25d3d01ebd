// Stand-in for the Unity engine, which is not on these machines: only the members that the
// plug-in, its helpers and example/ call. Nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		public virtual string name { get; set; }

		/// <summary>
		/// False for null and for destroyed objects, as in the engine.
		/// </summary>
		public static implicit operator bool(Object obj)
		{
			return (object)obj != null && !obj.destroyed;
		}

		/// <summary>
		/// Copies the hierarchy with its components; the copy's root is named with "(Clone)".
		/// </summary>
		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			var copy = Copy(original);
			copy.name += "(Clone)";
			copy.transform.SetParent(parent, false);
			return copy;
		}

		private static GameObject Copy(GameObject original)
		{
			var copy = new GameObject(original.name);
			copy.SetActive(original.activeSelf);
			foreach (var component in original.components.Skip(1))
			{
				var clone = (Component)component.MemberwiseClone();
				clone.gameObject = copy;
				copy.components.Add(clone);
			}
			foreach (var child in original.transform.children)
			{
				Copy(child.gameObject).transform.SetParent(copy.transform, false);
			}
			return copy;
		}

		public static void Destroy(Object obj)
		{
			if (obj is GameObject gameObject)
			{
				gameObject.transform.SetParent(null, false);
				foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
				{
					component.destroyed = true;
					component.gameObject.destroyed = true;
				}
			}
			else if (obj is Component component)
			{
				component.destroyed = true;
				component.gameObject.components.Remove(component);
			}
		}

		/// <summary>
		/// Calls the engine message (Awake, Start) that the object's class declares, if any.
		/// </summary>
		internal static void SendMessage(object target, string message)
		{
			target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			components.Add(new Transform { gameObject = this });
		}

		public Transform transform => (Transform)components[0];

		public bool activeSelf { get; private set; } = true;

		public void SetActive(bool value)
		{
			activeSelf = value;
		}

		/// <summary>
		/// Adds the component; its Start runs at once, standing in for the engine's first frame.
		/// </summary>
		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T { gameObject = this };
			components.Add(component);
			SendMessage(component, "Start");
			return component;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// The object's own components first, then each child's subtree in child order.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			if (!includeInactive && !activeSelf)
				return new T[0];
			return components.OfType<T>()
				.Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
				.ToArray();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform => gameObject.transform;

		public override string name
		{
			get => gameObject.name;
			set => gameObject.name = value;
		}

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();

		public Transform parent { get; private set; }

		public int childCount => children.Count;

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			this.parent?.children.Remove(this);
			this.parent = parent;
			parent?.children.Add(this);
		}
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class ScriptableObject : Object
	{
		/// <summary>
		/// Runs the new object's Awake at once, as the engine does.
		/// </summary>
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			var instance = new T();
			SendMessage(instance, "Awake");
			return instance;
		}
	}

	public class AssetBundle : Object
	{
		private readonly HashSet<string> assetNames;
		private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

		private AssetBundle(IEnumerable<string> assetNames)
		{
			this.assetNames = new HashSet<string>(assetNames);
		}

		/// <summary>
		/// Reads a placeholder bundle: a text list of asset names, one a line.
		/// </summary>
		public static AssetBundle LoadFromStream(Stream stream)
		{
			using (var reader = new StreamReader(stream))
			{
				return new AssetBundle(reader.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
			}
		}

		/// <summary>
		/// A blank asset named after the file, the same object on every load; null for a name the bundle lacks.
		/// </summary>
		public T LoadAsset<T>(string name) where T : Object, new()
		{
			if (!assetNames.Contains(name))
				return null;
			if (!loaded.TryGetValue(name, out var asset))
				loaded[name] = asset = new T { name = FileName(name) };
			return (T)asset;
		}

		internal static string FileName(string path)
		{
			return Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
		}
	}

	public class Material : Object
	{
		public Shader shader;
	}

	public class Shader : Object
	{
	}

	public class Mesh : Object
	{
	}

	public class Sprite : Object
	{
	}

	public class Renderer : Component
	{
		public Material sharedMaterial;
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Transform[] bones = new Transform[0];
		public Mesh sharedMesh;
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public override string ToString()
		{
			return $"({x}, {y}, {z})";
		}
	}

	public class AnimationCurve
	{
	}

	public static class Debug
	{
		public static void LogWarning(object message)
		{
			Console.WriteLine("[Warning: Unity] " + message);
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off,
		On
	}
}

namespace UnityEngine.AddressableAssets
{
	using UnityEngine.ResourceManagement.AsyncOperations;

	/// <summary>
	/// The game's content is not here: each key gives a blank asset named after its file.
	/// </summary>
	public static class Addressables
	{
		private static readonly Dictionary<object, Object> loaded = new Dictionary<object, Object>();

		public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
		{
			if (!loaded.TryGetValue(key, out var asset))
				loaded[key] = asset = new T { name = AssetBundle.FileName(key.ToString()) };
			return new AsyncOperationHandle<T>((T)asset);
		}
	}
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
	public struct AsyncOperationHandle<T>
	{
		private readonly T result;

		public AsyncOperationHandle(T result)
		{
			this.result = result;
		}

		public T WaitForCompletion()
		{
			return result;
		}
	}
}
