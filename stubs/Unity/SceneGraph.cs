// Plain stand-in for Unity's scene graph: UnityEngine GameObject/Component/Transform/MonoBehaviour/LayerMask,
// UnityEngine.SceneManagement Scene/SceneManager (one active, valid, loaded scene) and UnityEditor.MonoScript.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }
        public Transform transform => gameObject?.transform;
        public string tag => gameObject?.tag;

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored here; Unity adjusts the local position so the world
        /// position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            else SceneManagement.SceneManager.Roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            else SceneManagement.SceneManager.Roots.Add(gameObject);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            SceneManagement.SceneManager.Roots.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag in this stub; Unity also runs OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public static class LayerMask
    {
        static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>
        /// Layers past the built-in ones give "" in this stub, while Unity returns the names set
        /// for user layers in the project's tag settings.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < BuiltIn.Length ? BuiltIn[layer] : "";
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Untitled";
        public bool isLoaded => true;

        public bool IsValid() => true;

        public GameObject[] GetRootGameObjects() => SceneManager.Roots.ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();

        public static Scene GetActiveScene() => new Scene();
    }
}

namespace UnityEditor
{
    using UnityEngine;

    public class MonoScript : Object
    {
        static readonly Dictionary<Type, MonoScript> ByType = new Dictionary<Type, MonoScript>();
        internal Type scriptType;

        public static MonoScript FromMonoBehaviour(MonoBehaviour behaviour)
        {
            if (behaviour == null) return null;
            var type = behaviour.GetType();
            lock (ByType)
            {
                if (!ByType.TryGetValue(type, out var script))
                    ByType[type] = script = new MonoScript { scriptType = type, name = type.Name };
                return script;
            }
        }

        // "Assets/…/<TypeName>.cs" when such a file is under Assets, else "".
        internal string FindPath()
        {
            string dataPath = Application.dataPath;
            if (!Directory.Exists(dataPath)) return "";
            string file = Directory.EnumerateFiles(dataPath, scriptType.Name + ".cs", SearchOption.AllDirectories).FirstOrDefault();
            return file == null ? "" : "Assets/" + Path.GetRelativePath(dataPath, file).Replace('\\', '/');
        }
    }
}
