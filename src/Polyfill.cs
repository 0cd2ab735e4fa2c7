#if !NET
namespace System.Runtime.CompilerServices {
    // Array slicing (a[x..y]) compiles to this, which net48 lacks.
    static class RuntimeHelpers {
        public static T[] GetSubArray<T>(T[] array, Range range) {
            var (start, length) = range.GetOffsetAndLength(array.Length);
            var res = new T[length];
            Array.Copy(array, start, res, 0, length);
            return res;
        }
    }
}
#endif
