/*
 * Adds to an existing Dictionary the entries of another dictionary whose keys it lacks, so values
 * already present are never overwritten.
 */
using System;
using System.Collections.Generic;

namespace Business.BusinessModel.Extension
{
    public static class SafeDictionaryExtension
    {
        /// <summary>
        /// AddRange 完成 Dictionary 类型的扩展实现，可用于没有实现 AddRange 方法的单一字典
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="S"></typeparam>
        /// <param name="source"></param>
        /// <param name="collection"></param>
        public static void AddRange<T, S>(this Dictionary<T, S> source, Dictionary<T, S> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("Collection is null");
            }

            foreach (var item in collection)
            {
                // {a:1} plus {a:2, b:3} gives {a:1, b:3}. A null collection throws
                // ArgumentNullException before any change.
                if (!source.ContainsKey(item.Key))
                {
                    source.Add(item.Key, item.Value);
                }
            }
        }
    }
}
