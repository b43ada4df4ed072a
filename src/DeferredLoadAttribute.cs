using UnityEngine;

namespace SaveIt
{
    /// <summary>
    /// Attribute to give the field a hint, that the field will be deferred loaded.
    /// </summary>
    public class DeferredLoadAttribute : System.Attribute
    {
        public DeferredLoadAttribute() { }
    }
}
