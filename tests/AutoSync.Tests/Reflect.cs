using System;
using System.Reflection;

namespace AutoSync.Tests
{
    /// <summary>
    /// Reaches the program's private fields and event handlers, as its own forms do.
    /// </summary>
    public static class Reflect
    {
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>Runs an event handler such as a menu item's Click, as a click would.</summary>
        public static void Click(object owner, string handler)
        {
            owner.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, new object[] { null, EventArgs.Empty });
        }
    }
}
