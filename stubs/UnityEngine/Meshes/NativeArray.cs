// Stand-in for the Unity engine (Unity.Collections.NativeArray, Allocator; Unity.Jobs.JobHandle): a managed array
// view; jobs run when scheduled, so a handle is always complete.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>Memory allocator kinds; all map to the managed heap here.</summary>
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    /// <summary>Whether a new NativeArray is zeroed.</summary>
    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    /// <summary>A view on a managed array; GetSubArray shares the storage as in Unity.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] data;
        private int start;
        private int length;

        /// <summary>
        /// The allocator is ignored and the managed array always starts zeroed, even with
        /// UninitializedMemory; Unity allocates native memory from the given allocator and leaves
        /// it unset under that option.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            data = new T[length];
            start = 0;
            this.length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            Array.Copy(array, data, array.Length);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.ToArray(), allocator)
        {
        }

        public int Length => length;
        public bool IsCreated => data != null;

        public T this[int index]
        {
            get => data[Check(index)];
            set => data[Check(index)] = value;
        }

        public void Dispose()
        {
            data = null;
            length = 0;
        }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > this.length)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }
            NativeArray<T> sub = this;
            sub.start = this.start + start;
            sub.length = length;
            return sub;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(array, 0, data, start, length);
        }

        public void CopyFrom(NativeArray<T> array) => CopyFrom(array.ToArray());

        public void CopyTo(T[] array)
        {
            if (array.Length != length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(data, start, array, 0, length);
        }

        public T[] ToArray()
        {
            T[] r = new T[length];
            if (length > 0)
            {
                Array.Copy(data, start, r, 0, length);
            }
            return r;
        }

        /// <summary>The backing array and offset, for engine code that fills many elements.</summary>
        internal ArraySegment<T> Segment => new ArraySegment<T>(data, start, length);

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < length; i++)
            {
                yield return data[start + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private int Check(int index)
        {
            if (data == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated.");
            }
            if ((uint)index >= (uint)length)
            {
                throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + length + "' Length.");
            }
            return start + index;
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>Handle of a scheduled job. The stand-in runs jobs when they are scheduled.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;

        /// <summary>
        /// This is empty here, whereas Unity's Complete blocks until the job and every job it
        /// depends on have finished.
        /// </summary>
        public void Complete()
        {
        }
    }
}
