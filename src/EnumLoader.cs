/*
 * Returns enum values in ascending OrderAttribute.Order, leaving out members without the attribute
 * or with a negative order. PreviewTypes applies this to ConfigPreviewType.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelnoTec.Common;
using TorroNix.Config;

namespace TorroNix
{
    class EnumLoader
    {
        public static IEnumerable<ConfigPreviewType> PreviewTypes
        {
            get
            {
                return GetEnumSorted<ConfigPreviewType>();
            }
        }

        public static T[] GetEnumSorted<T>()
        {
            var type = typeof(T);

            List<Tuple<string, T, int>> a = new List<Tuple<string, T, int>>();

            // get all values from it's name, value and opened order
            foreach (T t in Enum.GetValues(type).Cast<T>())
            {
                string s = Enum.GetName(type, t);
                
                OrderAttribute o = (OrderAttribute)type.GetField(s).GetCustomAttributes(typeof(OrderAttribute), false).FirstOrDefault();

                // Example: A with Order 2, B with Order 0 and C without an attribute give [B, A].
                if (o != null && o.Order >= 0)
                {
                    a.Add(new Tuple<string, T, int>(s, t, o.Order));
                }
            }

            // OrderBy is a stable sort, so members with equal Order keep the order in which
            // Enum.GetValues returned them.
            return a.OrderBy(p => p.Item3).Select(p => p.Item2).ToArray();
        }
    }
}
