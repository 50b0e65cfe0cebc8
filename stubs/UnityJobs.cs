// Stand-in for Unity's job system and its attributes (Unity.Collections, Unity.Jobs, Unity.Burst, Unity.Profiling),
// which no registry serves. Only the members that FingerPen calls: a NativeArray is a managed array,
// Schedule runs Execute for every index on the calling thread, Burst compiles nothing and the profiler records nothing.
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_Buffer;

        public NativeArray(int length, Allocator allocator) { m_Buffer = new T[length]; }

        public int Length => m_Buffer.Length;
        public T this[int index] { get => m_Buffer[index]; set => m_Buffer[index] = value; }

        /// <summary>
        /// A longer source is cut to Length here; Unity's CopyFrom throws unless both lengths
        /// match.
        /// </summary>
        public void CopyFrom(T[] array) => Array.Copy(array, m_Buffer, m_Buffer.Length);
        public void Dispose() => m_Buffer = null;
    }
}

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
                jobData.Execute(i);
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }

        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
