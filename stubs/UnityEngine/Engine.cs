// Stand-in for Unity's engine state and object model. Nothing is rendered or scheduled: the example
// host sets the state and calls the plugins' messages itself.
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }

    public static class Time
    {
        public static int frameCount;
        public static float unscaledTime;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public class Object
    {
        public HideFlags hideFlags;

        public static void Destroy(Object obj)
        {
            if (obj is Texture2D texture && !texture.destroyed)
            {
                texture.destroyed = true;
                Texture2D.Alive--;
            }
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        /// <summary>Textures made and not destroyed yet, so the host can tell that they were freed.</summary>
        public static int Alive;
        internal bool destroyed;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Alive++;
        }

        /// <summary>Nothing is drawn here, so the pixels are not kept.</summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class GameObject : Object
    {
        public bool activeSelf = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; } = new GameObject();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Calls one of the behaviour's messages (Awake, Start, Update, ...) by name, as the engine does.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }
}
