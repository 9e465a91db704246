// Stand-in for MelnoTec.Common.Singleton<T> and Singleton<T,TImpl> (maker's lazy singleton base): one shared instance per type T.
using System;
using System.Collections.Generic;

namespace MelnoTec.Common
{
	internal static class SingletonRegistry
	{
		private static readonly Dictionary<Type, object> s_instances = new Dictionary<Type, object>();

		internal static object Get(Type key, Type impl)
		{
			lock (s_instances)
			{
				if (!s_instances.TryGetValue(key, out object inst))
				{
					inst = Activator.CreateInstance(impl, true);
					s_instances[key] = inst;
				}
				return inst;
			}
		}

		internal static void Dispose(Type key)
		{
			object inst;
			lock (s_instances)
			{
				if (!s_instances.TryGetValue(key, out inst))
					return;
				s_instances.Remove(key);
			}
			(inst as IDisposable)?.Dispose();
		}
	}

	/// <summary>Base of classes with one shared instance, created on first use.</summary>
	public abstract class Singleton<T> where T : class
	{
		public static T Instance => (T)SingletonRegistry.Get(typeof(T), typeof(T));

		/// <summary>Drops the instance (disposing it if it is IDisposable); the next access creates a new one.</summary>
		public static void DisposeSingleton() => SingletonRegistry.Dispose(typeof(T));
	}

	/// <summary>Shared instance of T, created as TImpl; same instance as <see cref="Singleton{T}.Instance"/>.</summary>
	public static class Singleton<T, TImpl> where T : class where TImpl : T
	{
		public static T Instance => (T)SingletonRegistry.Get(typeof(T), typeof(TImpl));
	}
}
