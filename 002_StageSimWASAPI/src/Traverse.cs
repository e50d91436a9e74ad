/*
 * Chained calls ignore their arguments, and GetValue always yields the type's default.
 */
namespace StageSimWASAPI
{
    public class Traverse
    {
        public static Traverse Create(object obj) => new Traverse();
        public Traverse Field(string name) => this;
        public T GetValue<T>() => default(T);
    }
}
