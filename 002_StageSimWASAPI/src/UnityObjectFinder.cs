/*
 * Lookup of objects by type that always returns a new empty array.
 */
namespace StageSimWASAPI
{
    public static class UnityObjectFinder
    {
        public static T[] FindObjectsOfType<T>() where T : class => new T[0];
    }
}
