// Stand-in for the Unity engine's core (objects, components, transforms, time, maths, colours, the
// canvas). It also plays the player loop for the example and the tests: EngineLoop advances time
// frame by frame, calls Update on each active MonoBehaviour, presses a key for one frame and
// clicks a button by its label.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> live = new();

        public Object()
        {
            live.Add(this);
        }

        public string name { get; set; }

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scenes to unload here: every object stays.
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return live.OfType<T>()
                .Where(o => includeInactive || o is not Component c || c.gameObject.activeInHierarchy)
                .ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours when their active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>
        /// Unity runs Awake, and OnEnable on an active object, as a component is added; this stub
        /// calls neither.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            // IL2CPP-injected classes, such as the plugin's own, are made through their IntPtr constructor.
            ConstructorInfo injected = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            T component = injected != null
                ? (T)injected.Invoke(new object[] { IntPtr.Zero })
                : (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            if (component is Transform t)
            {
                // A RectTransform takes the place of the plain Transform.
                components.Remove(transform);
                transform = t;
            }

            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// worldPositionStays is ignored here and only the parent is set; in Unity a true value
        /// adjusts the local position, rotation and scale so the world pose is kept.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent = p;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr ptr)
        {
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly Dictionary<Type, MethodInfo> updates = new();

        // One frame: time moves on (game time not while timeScale is 0), then each active
        // MonoBehaviour's Update runs.
        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += FrameSeconds;
            // Only Update is called; Unity's player loop also runs Start before a behaviour's
            // first Update, plus FixedUpdate and LateUpdate, none of which happen here.
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                Type type = behaviour.GetType();
                if (!updates.TryGetValue(type, out MethodInfo update))
                {
                    update = updates[type] = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                update?.Invoke(behaviour, null);
            }
        }

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--)
            {
                Frame();
            }
        }

        // The key reads as pressed during the next frame only.
        public static void Press(Key key)
        {
            Keyboard.current[key].pressedFrame = Time.frameCount + 1;
        }

        // Clicks the shown button whose label, without its rich-text tags, reads as given.
        public static bool Click(string label)
        {
            foreach (TextMeshProUGUI text in Object.FindObjectsOfType<TextMeshProUGUI>())
            {
                string plain = Regex.Replace(Regex.Replace(text.text ?? "", "<[^>]*>", ""), @"\s+", " ").Trim();
                Button button = text.transform.parent?.gameObject.GetComponent<Button>();
                if (button != null && string.Equals(plain, label.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    button.OnPointerClick(new PointerEventData());
                    return true;
                }
            }

            return false;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        /// <summary>
        /// Unity prints each component with a fixed number of decimals; this stub drops trailing
        /// zeros, giving (1, 2.5) rather than (1.00, 2.50).
        /// </summary>
        public override string ToString()
        {
            return FormattableString.Invariant($"({x:0.##}, {y:0.##})");
        }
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
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            float delta = max - Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                H = 0f;
                return;
            }

            float sector = max == rgbColor.r ? (rgbColor.g - rgbColor.b) / delta
                : max == rgbColor.g ? 2f + (rgbColor.b - rgbColor.r) / delta
                : 4f + (rgbColor.r - rgbColor.g) / delta;
            H = (sector / 6f + 1f) % 1f;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = H % 1f * 6f;
            int sector = (int)h;
            float f = h - sector;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            return sector switch
            {
                0 => new Color(V, t, p, 1f),
                1 => new Color(q, V, p, 1f),
                2 => new Color(p, V, t, 1f),
                3 => new Color(p, q, V, 1f),
                4 => new Color(t, p, V, 1f),
                _ => new Color(V, p, q, 1f),
            };
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            static int Byte(float c) => (int)Math.Round(Mathf.Clamp01(c) * 255f);
            return $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        }
    }
}
