/*
 * Minimal engine types let the code run as a console program: components carry no behaviour,
 * object lookup always returns an empty array, and Time reports wall-clock seconds.
 */
using System;

namespace StageSimWASAPI
{
    // Stand-ins for game-engine types
    public class MonoBehaviour { }
    public class UnityObject { }
    public class TransformStub { public float[] position = new float[3]; }
    public class MovingLight : MonoBehaviour { public TransformStub transform = new TransformStub(); }
    public class LaserContoller : MonoBehaviour { }
    public class Blinders : MonoBehaviour { }
    public class Object { public static T[] FindObjectsOfType<T>() where T : class => new T[0]; }
    public static class Time
    {
        /// <summary>
        /// Seconds since Time was first initialized, from the UTC system clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)(DateTime.UtcNow - _unityStart).TotalSeconds;
        public static float deltaTime { get; set; } = 0.016f;
        private static DateTime _unityStart = DateTime.UtcNow;
    }
}
