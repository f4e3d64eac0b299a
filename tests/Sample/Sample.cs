/*
 * Gives the link tests a known input. Everything reachable from App.Main should survive, and
 * Unused and NotCalled should not. PreservedType and Members are kept through attribute roots, and
 * Marker on a kept type feeds the kept-attribute log. The UnityEngine namespace declares the
 * MonoBehaviour and ScriptableObject bases that the Game types derive from, and the root tests
 * expect those types to keep the fields their serialized graph reaches.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;

namespace Sample
{
    public class App
    {
        public static int Main()
        {
            // Used.Value, Circle.Area and both Stubbed methods become reachable from here, while
            // NotCalled, Perimeter and NeverCalled are not called.
            return new Used().Value() + new Circle().Area() + Stubbed.Always().Length + Stubbed.IfNotUsed().Length;
        }
    }

    /// <summary>
    /// The report test expects Sample.MarkerAttribute to appear in the kept-attributes log because
    /// Used survives.
    /// </summary>
    [Marker]
    public class Used
    {
        public int Value() => 1;
        public int NotCalled() => 2;
    }

    public class MarkerAttribute : Attribute
    {
    }

    public abstract class Shape
    {
        public abstract int Area();
        public abstract int Perimeter();
    }

    public class Circle : Shape
    {
        public override int Area() => 3;
        public override int Perimeter() => 6;
        public override string ToString() => "circle";
    }

    public class Unused
    {
        public void M() { }
    }

    public class EmbeddedKept
    {
    }

    public class XmlKept
    {
        public int Field;
        public int Other;
        public string Name { get; set; }
        public event EventHandler Changed;
        public void M(int a, string b) { }
        public void N() { }

        public class Inner
        {
            public void I() { }
        }
    }

    public class Stubbed
    {
        public static string Always() => "real";
        public static string IfNotUsed() => "real";
        public static string NeverCalled() => "real";
    }

    public class PreserveAttribute : Attribute
    {
    }

    /// <summary>
    /// Because KeepAttribute derives from PreserveAttribute, [Keep] on Members.Field is expected to
    /// keep that field just as [Preserve] would.
    /// </summary>
    public class KeepAttribute : PreserveAttribute
    {
    }

    /// <summary>
    /// Only the constructor and Nested are expected to survive the type-level attribute, and
    /// NotKept is not.
    /// </summary>
    [Preserve]
    public class PreservedType
    {
        public PreservedType() { }
        public void NotKept() { }

        public class Nested
        {
        }
    }

    public class Members
    {
        [Keep] public int Field;
        [Preserve] public void Method() { }
        /// <summary>
        /// The compiler turns this auto-property into get_Property, set_Property and a
        /// &lt;Property&gt;k__BackingField field, and the root test checks each of them.
        /// </summary>
        [Preserve] public int Property { get; set; }
        public void Gone() { }
    }

    [SecurityCritical]
    public class Secure
    {
        [SecuritySafeCritical]
        [SecurityPermission(SecurityAction.Demand, Unrestricted = true)]
        public void M() { }
    }
}

namespace UnityEngine
{
    public class Object
    {
    }

    public class MonoBehaviour : Object
    {
    }

    public class ScriptableObject : Object
    {
    }
}

namespace Game
{
    public class Player : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Public instance fields of serializable types are expected to stay, including element
        /// types reached through List&lt;Item&gt; and Weapon[].
        /// </summary>
        public Stats stats;
        public List<Item> items;
        public Weapon[] weapons;
        /// <summary>
        /// Marked [NonSerialized], so this field and its Cache type are expected to be removed.
        /// </summary>
        [NonSerialized] public Cache cache;
        public static int count;
        public const int Max = 3;
        /// <summary>
        /// Update is private and never called, yet the root test expects it to survive on this
        /// MonoBehaviour subclass.
        /// </summary>
        void Update() { }
    }

    public class Settings : UnityEngine.ScriptableObject
    {
        public int volume;
    }

    [Serializable]
    public class Stats
    {
        public int hp;
        public Deep deep;
        /// <summary>
        /// This field is excluded from serialization, so the root test expects it removed while hp
        /// and deep stay.
        /// </summary>
        [NonSerialized] public int temp;
    }

    [Serializable]
    public class Deep
    {
        public int depth;
    }

    [Serializable]
    public struct Item
    {
        public int id;
    }

    [Serializable]
    public class Weapon
    {
        public int damage;
    }

    public class Cache
    {
        public int hits;
    }
}
