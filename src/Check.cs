/*
 * Throws ArgumentNullException, naming the parameter, when an argument is null.
 */
using System;

namespace Garretor.Core
{
    /// <summary>
    /// 参数检查
    /// </summary>
    internal static class Check
    {
        /// <summary>
        /// 参数为null时抛出ArgumentNullException; 泛型参数使结构体(如ArraySegment)也能传入
        /// </summary>
        public static void NotNull<T>(T value, string parameterName)
        {
            // For a non-nullable struct the comparison is always false, so it never throws.
            if (value == null) throw new ArgumentNullException(parameterName);
        }
    }
}
