// Stand-in for Unity's job system and native containers (the engine is not on this machine). Native arrays are
// managed arrays behind a shared store (copies and sub-arrays see the same elements; after Dispose every copy
// reports !IsCreated and throws on access). Every job runs synchronously, on the calling thread, when scheduled:
// a JobHandle is always complete.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
	public enum Allocator { Persistent }
	public enum NativeArrayOptions { ClearMemory }

	public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
	{
		sealed class Store { public T[] data; public bool disposed; }
		readonly Store m_store;
		readonly int m_offset, m_length;
		NativeArray(Store s, int offset, int length) { m_store = s; m_offset = offset; m_length = length; }
		/// <summary>
		/// The allocator and options go unused: the elements live in a managed array, which the
		/// runtime zeroes and the garbage collector reclaims even when Dispose is never called. In
		/// Unity an undisposed Persistent array stays allocated.
		/// </summary>
		public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
			: this(new Store { data = new T[length] }, 0, length) { if (length < 0) throw new ArgumentOutOfRangeException(nameof(length)); }
		public int Length => m_length;
		public bool IsCreated => m_store != null && !m_store.disposed;
		void Created() { if (!IsCreated) throw new ObjectDisposedException("NativeArray", "The NativeArray has been deallocated or was never created."); }
		void Check(int i)
		{
			Created();
			if ((uint)i >= (uint)m_length) throw new IndexOutOfRangeException($"Index {i} is out of range of '{m_length}' Length.");
		}
		public T this[int index]
		{
			get { Check(index); return m_store.data[m_offset + index]; }
			set { Check(index); m_store.data[m_offset + index] = value; }
		}
		public void Dispose()
		{
			Created();
			if (m_offset != 0 || m_length != m_store.data.Length) throw new InvalidOperationException("A sub-array cannot be disposed.");
			m_store.disposed = true;
		}
		public NativeArray<T> GetSubArray(int start, int length)
		{
			if (start < 0 || length < 0 || start + length > m_length) throw new ArgumentOutOfRangeException(nameof(start));
			return new NativeArray<T>(m_store, m_offset + start, length);
		}
		public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length)
		{
			if (length < 0 || length > src.m_length || length > dst.m_length) throw new ArgumentOutOfRangeException(nameof(length));
			if (length == 0) return;
			src.Created(); dst.Created();
			Array.Copy(src.m_store.data, src.m_offset, dst.m_store.data, dst.m_offset, length);
		}
		public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_length; i++) yield return this[i]; }
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Unity.Jobs
{
	public struct JobHandle
	{
		public bool IsCompleted => true;
		public void Complete() { }
		public static void ScheduleBatchedJobs() { }
	}
}

namespace UnityEngine.Jobs
{
	public struct TransformAccessArray : IDisposable
	{
		List<Transform> m_list;
		/// <summary>
		/// desiredJobCount is ignored. Unity uses it to split the work across jobs, but here every
		/// job runs on the calling thread anyway.
		/// </summary>
		public TransformAccessArray(int capacity, int desiredJobCount = -1) => m_list = new List<Transform>(capacity);
		public bool isCreated => m_list != null;
		public int length => m_list.Count;
		public Transform this[int index] { get => m_list[index]; set => m_list[index] = value; }
		public void Add(Transform t) => m_list.Add(t);
		public void RemoveAtSwapBack(int index) { int last = m_list.Count - 1; m_list[index] = m_list[last]; m_list.RemoveAt(last); }
		public void Dispose() => m_list = null;
	}

	// A transform seen from a job; invalid once the transform is destroyed.
	public struct TransformAccess
	{
		readonly Transform m_t;
		internal TransformAccess(Transform t) => m_t = t;
		public bool isValid => m_t != null;
		public Vector3 position { get => m_t.position; set => m_t.position = value; }
	}

	public interface IJobParallelForTransform
	{
		void Execute(int index, TransformAccess transform);
	}

	public static class IJobParallelForTransformExtensions
	{
		public static Unity.Jobs.JobHandle Schedule<T>(this T job, TransformAccessArray transforms, Unity.Jobs.JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
		{
			for (int i = 0; i < transforms.length; i++) job.Execute(i, new TransformAccess(transforms[i]));
			return default;
		}
		/// <summary>
		/// batchSize is ignored, and the job gets the same writable TransformAccess as with
		/// Schedule, whereas Unity gives the job read-only access to the transforms.
		/// </summary>
		public static Unity.Jobs.JobHandle ScheduleReadOnly<T>(this T job, TransformAccessArray transforms, int batchSize, Unity.Jobs.JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
			=> Schedule(job, transforms, dependsOn);
	}
}
