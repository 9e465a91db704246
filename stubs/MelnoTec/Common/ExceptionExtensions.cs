// Stand-in for MelnoTec.Common.ExceptionExtensions and ContainerException (maker's exception helpers).
using System;
using System.Reflection;

namespace MelnoTec.Common
{
	/// <summary>Exception that only carries another one (its InnerException).</summary>
	[Serializable]
	public class ContainerException : Exception
	{
		public ContainerException(Exception inner) : base(inner?.Message, inner) { }
		public ContainerException(string message, Exception inner) : base(message, inner) { }
	}

	public static class ExceptionExtensions
	{
		/// <summary>The exception inside wrappers (AggregateException with one inner, TargetInvocationException, ContainerException).</summary>
		public static Exception Unwrap(this Exception ex)
		{
			while (ex != null && ex.InnerException != null &&
				(ex is TargetInvocationException || ex is ContainerException || ex is TypeInitializationException ||
				 (ex is AggregateException ag && ag.InnerExceptions.Count == 1)))
				ex = ex.InnerException;
			return ex;
		}

		/// <summary>True if the exception (unwrapped) is a T.</summary>
		public static bool Is<T>(this Exception ex) where T : Exception => ex is T || ex.Unwrap() is T;

		/// <summary>The exception itself or the first inner exception that is a T, else null.</summary>
		public static T SelfOrInner<T>(this Exception ex) where T : Exception
		{
			for (var e = ex; e != null; e = e.InnerException)
			{
				if (e is T t) return t;
				if (e is AggregateException ag)
					foreach (var i in ag.InnerExceptions)
						if (i.SelfOrInner<T>() is T it) return it;
			}
			return null;
		}

		public static bool IsSelfOrInnter<T>(this Exception ex) where T : Exception => ex.SelfOrInner<T>() != null;
	}
}
