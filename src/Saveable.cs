using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Component that can be placed on any GameObject to
/// make it saveable
/// </summary>

[AddComponentMenu("SaveIt/Saveable")]
public class Saveable : MonoBehaviour
{
    /// <summary>
    /// Prefab to clone on id not set
    /// </summary>

    public GameObject Prefab;

    /// <summary>
    /// Set to false to avoid saving the children objects
    /// </summary>

    public bool SaveChildren = true;

    /// <summary>
    /// List of types of component that won't be serialized on save
    /// </summary>

    public List<Type> ComponentsToIgnore = new List<Type>();

    /// <summary>
    /// Pairs a component type with the names of its members to leave out when saving.
    /// </summary>
    public List<KeyValuePair<Type, List<string>>> MembersToIgnore = new List<KeyValuePair<Type, List<string>>>();
}
