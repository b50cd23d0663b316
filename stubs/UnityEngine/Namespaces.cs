// Stand-in for the UnityEngine.Audio, .Profiling and .Rendering namespaces, which TooManyLags imports but whose members it does not use.
namespace UnityEngine.Audio { internal static class NamespaceMarker { } }
namespace UnityEngine.Profiling { internal static class NamespaceMarker { } }
namespace UnityEngine.Rendering { internal static class NamespaceMarker { } }
