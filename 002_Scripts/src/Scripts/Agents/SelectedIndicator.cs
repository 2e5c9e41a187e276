/*
 * Show activates and Disable deactivates the GameObject this component sits on.
 */
using UnityEngine;

public class SelectedIndicator : MonoBehaviour
{
    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Disable()
    {
        gameObject.SetActive(false);
        
    }
}
