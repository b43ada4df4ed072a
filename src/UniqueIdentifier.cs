/*
 * Gives a game object a persistent string id, created as a new GUID when the component wakes or is
 * first asked for it, and finds a game object again by that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

#pragma warning disable 1591
[AddComponentMenu("SaveIt/Automatically created/Unique Identifier (do not use manually)")]
public sealed class UniqueIdentifier : MonoBehaviour
{
    public string id;

    void Awake()
    {
        EnsureId();
    }

    public void EnsureId()
    {
        // An id that is already set, such as one stored with the object, is kept.
        if (String.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString();
        }
    }

    public string Id
    {
        get
        {
            return id;
        }
    }

    static public string GetUniqueId(GameObject go)
    {
        UniqueIdentifier component = go.GetComponent<UniqueIdentifier>();
        if (component == null)
        {
            component = go.AddComponent<UniqueIdentifier>();
            // Called directly because AddComponent on an inactive object does not run Awake yet.
            component.EnsureId();
        }
        return component.Id;
    }

    static public GameObject FindGameObjectWithUniqueId(string uniqueId)
    {
        // FindObjectsOfTypeAll also returns inactive objects. The first one with a matching id
        // wins, and null is returned when none matches.
        IEnumerable<UniqueIdentifier> uniqueIdentifiers = Resources.FindObjectsOfTypeAll(typeof(UniqueIdentifier)).Select(element => (UniqueIdentifier)element);
        UniqueIdentifier result = uniqueIdentifiers.FirstOrDefault(element => element.Id == uniqueId);
        
        if (result != null)
        {
            return result.gameObject;
        }
        return null;
    }
}
#pragma warning restore 1591
