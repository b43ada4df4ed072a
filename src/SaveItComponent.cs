/*
 * Holds the resource library entries that Scene copies into save and load contexts. Each frame in
 * which no level is loading, it invokes the callback that Scene.Load registers to finish loading.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;

[AddComponentMenu("SaveIt/Automatically created/SaveIt Resource Library (do not use manually)")]
public class SaveItComponent : MonoBehaviour {

    public string PrefabName;
    public SaveIt.ResourceEntry[] ResourceEntries = new SaveIt.ResourceEntry[0];

    public Action UpdateCompletedLevelLoaded;

    public void Update()
    {
        if (!Application.isLoadingLevel && UpdateCompletedLevelLoaded != null)
        {
            UpdateCompletedLevelLoaded();
        }
    }
}
