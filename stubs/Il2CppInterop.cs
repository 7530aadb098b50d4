// Stand-in for the Il2Cpp interop layer (Il2CppSystem), compiled only for the IL2CPP edition.
// Il2Cpp objects are plain managed objects here, and TryCast is an ordinary type test.
#if IL2CPP
namespace Il2CppSystem
{
    public class Object
    {
        public T? TryCast<T>() where T : Object => this as T;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
#endif
