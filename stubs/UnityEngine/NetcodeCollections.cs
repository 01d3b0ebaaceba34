// Stand-in for Unity.Collections (com.unity.collections): the Allocator labels FastBufferWriter/Reader take.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
