// Stand-in for the game's player classes (sitting at a desk, the seated camera drift, name tag, outfit, area
// tracking) and the other game behaviours the plugin looks for: only what the plugin, the host and the other
// game stand-ins use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using TMPro;
using UnityEngine;

public class FocusAreaController : MonoBehaviour { }

public class PetController : MonoBehaviour { }

public class PlayerFocusController : NetworkBehaviour
{
    Vector3 _preFocusPosition;
    Quaternion _preFocusRotation;
    FocusAreaController _activeFocusAreaController;

    public bool IsFocus { get; private set; }
    public FocusAreaController CurrentFocusAreaController => _activeFocusAreaController;

    // Sits down where the player is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFocus()
    {
        (_preFocusPosition, _preFocusRotation) = (transform.position, transform.rotation);
        IsFocus = true;
        GetComponent<PlayerMovementController>()?.StartCameraRotationRoutine();
        Debug.Log($"{name} sat down.");
    }

    // The stand-up key stands the local player up where they sat down.
    void Update()
    {
        var input = MonoSingleton<InputManager>.I;
        var task = MonoSingleton<TaskManager>.I;
        if (!IsFocus || !isOwner || input == null || !input.IsSpaceKeyDown || task == null || task.LockState != LockState.Unlocked) return;
        IsFocus = false;
        transform.SetPositionAndRotation(_preFocusPosition, _preFocusRotation);
        GetComponent<PlayerMovementController>()?.StopCameraRotationRoutine();
        Debug.Log($"{name} stood up.");
    }
}

// While seated, its camera routine turns the camera rig slowly around.
public class PlayerMovementController : NetworkBehaviour
{
    public const float DriftDegreesPerSecond = 10;

    public Coroutine CameraFocusRoutine;

    // The camera routine runs (for the host and tests).
    public bool CameraDrifting { get; private set; }

    public void StartCameraRotationRoutine() => (CameraDrifting, CameraFocusRoutine) = (true, new Coroutine());

    public void StopCameraRotationRoutine() => (CameraDrifting, CameraFocusRoutine) = (false, null);

    void Update()
    {
        var main = MonoSingleton<MainSceneManager>.I;
        if (!CameraDrifting || main == null || main.PlayerFollower == null) return;
        main.PlayerFollower.rotation = Quaternion.Euler(0, DriftDegreesPerSecond * Time.deltaTime, 0) * main.PlayerFollower.rotation;
    }
}

public class PlayerController : NetworkBehaviour
{
    // The name tag, as the game shows it (it may carry rich-text tags).
    public TMP_Text PlayerNameText;
}

public enum OutfitType { Hat, Shirt, Tail }

public class PlayerCustomizationController : MonoBehaviour
{
    public Dictionary<OutfitType, Renderer> OutfitMeshRenderers = new();
}

// The game's record of the areas the player walks out of.
public class PlayerAreaChecker : MonoBehaviour
{
    // The names of the areas left, in order (for tests).
    public readonly List<string> Left = new();

    void OnTriggerExit(Collider area)
    {
        Left.Add(area.name);
        Debug.Log($"{name} left the area {area.name}.");
    }
}
