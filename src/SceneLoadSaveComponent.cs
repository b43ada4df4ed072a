using UnityEngine;
using SaveIt;

/// <summary>
/// Saves or loads the scene when the quick save key or the quick load key is pressed.
/// </summary>
[AddComponentMenu("SaveIt/Quicksave and Quickload")]
public class SceneLoadSaveComponent : MonoBehaviour
{
    /// <summary>
    ///  Use this setting to toggle quick loading and saving on and off.
    /// </summary>
    public bool EnableQuickLoadAndSave = true;

    /// <summary>
    /// Quicksave file name.
    /// </summary>
    public string QuickSaveName = "QuickSave";

    /// <summary>
    /// Key to trigger the quick save.
    /// </summary>
    public KeyCode QuickSaveKey = KeyCode.F6;

    /// <summary>
    /// Key to trigger the quick load.
    /// </summary>
    public KeyCode QuickLoadKey = KeyCode.F9;

    /// <summary>
    /// Used to ensure that the process is only triggered once per key stroke.
    /// </summary>
    private bool isKeyDown = false;

    /// <summary>
    /// Checks the quick save and quick load keys to trigger the events.
    /// </summary>
    void OnGUI()
    {
        if (EnableQuickLoadAndSave)
        {
            // GetKeyDown is true in several OnGUI calls of one frame, so the isKeyDown latch makes
            // sure there is one save or load per press.
            if (Input.GetKeyDown(QuickSaveKey) && !isKeyDown) // Wait for the quick save key to be pressed down
            {
                isKeyDown = true;
                SaveScene(QuickSaveName);
            }
            else if (Input.GetKeyDown(QuickLoadKey) && !isKeyDown) // Wait for the quick load key to be pressed down
            {
                isKeyDown = true;
                LoadScene(QuickSaveName);
            }

            // Releasing either key clears the latch, no matter which key set it.
            if (Input.GetKeyUp(QuickSaveKey) && isKeyDown)
            {
                isKeyDown = false;
            }
            else if (Input.GetKeyUp(QuickLoadKey) && isKeyDown)
            {
                isKeyDown = false;
            }
        }
    }


    public void SaveScene(string saveName)
    {
        // Smart serializer that automatically chooses the right serializer from the file name.
        var serializer = new SaveIt.TableSerializer.Smart(saveName);
        var context = new SaveContext(serializer);
        Scene.Save(context);
        context.Flush();
    }

    public void LoadScene(string saveName)
    {
        // Smart serializer that automatically chooses the right serializer from the file name.
        var serializer = new SaveIt.TableSerializer.Smart(saveName);
        var context = new LoadContext(serializer);
        // The level reload happens in a later frame, so the load is not finished when this
        // returns.
        Scene.Load(context);
    }
}
