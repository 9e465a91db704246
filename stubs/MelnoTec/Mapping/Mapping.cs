// Stand-in for MelnoTec.Mapping (the maker's object mapper): runs the registered type mappers for real, element-wise for collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelnoTec.Mapping.Abstractions;

namespace MelnoTec.Mapping.Abstractions
{
	public interface IMapper
	{
		TDest Map<TSource, TDest>(TSource source);
	}

	public interface ITypeMapper
	{
		Type SourceType { get; }
		Type DestinationType { get; }
		object Map(object source, IMapper mapper);
	}

	public abstract class TypeMapperBase<TSource, TDest> : ITypeMapper
	{
		public Type SourceType => typeof(TSource);
		public Type DestinationType => typeof(TDest);
		protected abstract TDest Map(TSource source, IMapper mapper);
		object ITypeMapper.Map(object source, IMapper mapper) => Map((TSource)source, mapper);
	}

	// Maps enum values by name (byName, case-insensitive; unknown names give the default value) or by numeric value.
	public abstract class EnumTypeMapperBase<TSource, TDest> : TypeMapperBase<TSource, TDest> where TSource : struct where TDest : struct
	{
		private readonly bool m_byName;

		protected EnumTypeMapperBase(bool byName)
		{
			m_byName = byName;
		}

		protected override TDest Map(TSource source, IMapper mapper)
		{
			if (!m_byName)
				return (TDest)Enum.ToObject(typeof(TDest), Convert.ToInt64(source));
			return Enum.TryParse(source.ToString(), true, out TDest result) && Enum.IsDefined(typeof(TDest), result) ? result : default(TDest);
		}
	}
}

namespace MelnoTec.Mapping.Concrete
{
	public class Mapper : IMapper
	{
		private static readonly MethodInfo s_map = typeof(Mapper).GetMethod(nameof(Map));
		private readonly ITypeMapper[] m_mappers;

		public Mapper(IEnumerable<ITypeMapper> configuration)
		{
			m_mappers = configuration?.ToArray() ?? new ITypeMapper[0];
		}

		public TDest Map<TSource, TDest>(TSource source)
		{
			if (source == null)
				return default(TDest);
			Type st = typeof(TSource), dt = typeof(TDest);
			ITypeMapper tm = m_mappers.FirstOrDefault(m => m.SourceType == st && m.DestinationType == dt)
				?? m_mappers.FirstOrDefault(m => m.SourceType.IsInstanceOfType(source) && dt.IsAssignableFrom(m.DestinationType));
			if (tm != null)
				return (TDest)tm.Map(source, this);
			Type se = ElementType(st), de = ElementType(dt);
			if (se != null && de != null && source is IEnumerable items)
			{
				MethodInfo map = s_map.MakeGenericMethod(se, de);
				var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(de));
				foreach (object item in items)
					list.Add(map.Invoke(this, new[] { item }));
				if (dt.IsArray)
				{
					Array arr = Array.CreateInstance(de, list.Count);
					list.CopyTo(arr, 0);
					return (TDest)(object)arr;
				}
				if (dt.IsAssignableFrom(list.GetType()))
					return (TDest)list;
			}
			if (source is TDest)
				return (TDest)(object)source;
			throw new InvalidOperationException($"No mapping from {st} to {dt}.");
		}

		private static Type ElementType(Type t)
		{
			if (t == typeof(string))
				return null;
			if (t.IsArray)
				return t.GetElementType();
			Type e = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? t : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			return e?.GetGenericArguments()[0];
		}
	}
}
