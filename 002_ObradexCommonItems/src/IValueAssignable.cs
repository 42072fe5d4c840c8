using System;

namespace Obradex.Common.Items
{
    /// <summary>
    /// This interface can be applied to represent a class that hold a value represented or encapsulated by itself
    /// and is therefore assignable
    /// </summary>
    /// <typeparam name="T">Type of value to be assigned</typeparam>
    public interface IValueAssignable<T>
    {
        /// <summary>
        /// Value to assign for the given class
        /// </summary>
        T Value
        {
            // Every item type exposes its payload through this read-write property.
            get;
            set;
        }
    }
}
