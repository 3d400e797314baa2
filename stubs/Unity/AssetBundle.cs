// Stand-in for the Unity engine's asset bundles (UnityEngine.AssetBundle) and the Input System
// (UnityEngine.InputSystem). A bundle here is the placeholder list of asset names, one a line; an
// asset loaded from it is a blank one of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private HashSet<string> _names;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var names = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return new AssetBundle { _names = names.ToHashSet() };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_names.Contains(name)) return null;
            // A prefab asset stays outside the scene: it doesn't run until it is instantiated.
            T asset = typeof(T) == typeof(GameObject) ? (T)(object)new GameObject(name, false) : (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private int _pressedFrame = -10;
        public string name { get; }
        public InputAction(string name) => this.name = name;

        /// <summary>Stand-in only: the player presses the control now; the next frame sees it.</summary>
        public void Press() => _pressedFrame = Time.frameCount;
        public bool WasPressedThisFrame() => Time.frameCount == _pressedFrame + 1;
    }

    public class InputActionAsset
    {
        private readonly List<InputAction> _actions = new();
        public InputActionAsset(params string[] names) => _actions.AddRange(names.Select(n => new InputAction(n)));
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            _actions.FirstOrDefault(a => a.name == actionNameOrId)
            ?? (throwIfNotFound ? throw new ArgumentException($"no action {actionNameOrId}") : null);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
