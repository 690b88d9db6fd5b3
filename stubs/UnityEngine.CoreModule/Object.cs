// Stand-in for Unity (the engine cannot be had here): objects that live until destroyed, and the
// lookup of every live object of a type.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        static readonly List<Object> live = new List<Object>();

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        protected Object()
        {
            lock (live) live.Add(this);
        }

        public static void Destroy(Object obj)
        {
            lock (live) live.Remove(obj);
        }

        public static implicit operator bool(Object exists)
        {
            lock (live) return !ReferenceEquals(exists, null) && live.Contains(exists);
        }

        internal static Object[] Live(Type type)
        {
            lock (live) return live.FindAll(type.IsInstanceOfType).ToArray();
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Live(type);
        }
    }
}
