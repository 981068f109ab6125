// Stand-in for the Unity Inference Engine package (Unity.InferenceEngine): the model file is read but no network
// runs; a worker's output is a zero-filled tensor shaped like the depth map the scheduled input asks for.
using System;
using System.Collections.Generic;
using System.IO;

namespace Unity.InferenceEngine
{
    /// <summary>Where a worker runs.</summary>
    public enum BackendType
    {
        GPUCompute, GPUPixel, CPU
    }

    /// <summary>Dimensions of a tensor, outermost first.</summary>
    public struct TensorShape
    {
        readonly int[] dims;

        public TensorShape(params int[] dimensions)
        {
            dims = (int[])dimensions.Clone();
        }

        public int rank => dims != null ? dims.Length : 0;

        public int this[int axis] => dims[axis < 0 ? axis + rank : axis];

        /// <summary>Number of elements.</summary>
        public int length
        {
            get
            {
                int n = 1;
                for (int i = 0; i < rank; i++) n *= dims[i];
                return n;
            }
        }

        public override string ToString()
        {
            return "(" + string.Join(", ", dims ?? new int[0]) + ")";
        }
    }

    /// <summary>Base of the typed tensors.</summary>
    public abstract class Tensor : IDisposable
    {
        public TensorShape shape { get; protected set; }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>A tensor of <typeparamref name="T"/> values kept in a flat array.</summary>
    public class Tensor<T> : Tensor where T : unmanaged
    {
        T[] values;

        public Tensor(TensorShape shape)
        {
            this.shape = shape;
            values = new T[shape.length];
        }

        /// <summary>A tensor holding <paramref name="srcData"/> from <paramref name="dataStartIndex"/> on.</summary>
        public Tensor(TensorShape shape, T[] srcData, int dataStartIndex = 0)
            : this(shape)
        {
            if (srcData != null) Array.Copy(srcData, dataStartIndex, values, 0, Math.Min(values.Length, srcData.Length - dataStartIndex));
        }

        public T this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        /// <summary>A copy of the values.</summary>
        public T[] DownloadToArray()
        {
            return (T[])values.Clone();
        }

        public override void Dispose()
        {
            values = new T[0];
        }
    }

    /// <summary>A loaded model: its bytes and the names of its inputs and outputs (none known, since the file is not parsed).</summary>
    public class Model
    {
        /// <summary>One input of the model.</summary>
        public class Input
        {
            public string name;
        }

        /// <summary>One output of the model.</summary>
        public class Output
        {
            public string name;
        }

        public List<Input> inputs = new List<Input>();
        public List<Output> outputs = new List<Output>();

        internal byte[] bytes;
    }

    /// <summary>Reads model files.</summary>
    public static class ModelLoader
    {
        /// <summary>Reads the model file; throws when it cannot be read, like a damaged file would.</summary>
        public static Model Load(string path)
        {
            return new Model { bytes = File.ReadAllBytes(path) };
        }
    }

    /// <summary>Runs a model. The stand-in runs no network: scheduling an (N, C, H, W) input yields a zero-filled
    /// (N, H, W) output, the shape of a depth map.</summary>
    public class Worker : IDisposable
    {
        Tensor<float> output;

        public Worker(Model model, BackendType backendType)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
        }

        public void Schedule(params Tensor[] inputs)
        {
            output?.Dispose();
            output = null;
            if (inputs == null || inputs.Length == 0 || inputs[0] == null) return;
            TensorShape s = inputs[0].shape;
            output = s.rank >= 4 ? new Tensor<float>(new TensorShape(s[0], s[s.rank - 2], s[s.rank - 1])) : new Tensor<float>(s);
        }

        /// <summary>The output of the last <see cref="Schedule"/>; the worker owns it.</summary>
        public Tensor PeekOutput()
        {
            return output;
        }

        public void Dispose()
        {
            output?.Dispose();
            output = null;
        }
    }
}
