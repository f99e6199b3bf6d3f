// Stand-in for NGUI's input side: UIToggle (groups, Set, onChange), UIInput, UIEventListener
// and EventDelegate. Clicks and hovers come from the host (UnityEngine.StandIn.Host).
using System.Collections.Generic;
using UnityEngine;

public class EventDelegate
{
    public delegate void Callback();

    private readonly Callback callback;

    private EventDelegate(Callback call) => callback = call;

    public static void Add(List<EventDelegate> list, Callback callback)
    {
        list.Add(new EventDelegate(callback));
    }

    internal static void Execute(List<EventDelegate> list)
    {
        foreach (EventDelegate d in list.ToArray())
        {
            d.callback?.Invoke();
        }
    }
}

public class UIToggle : MonoBehaviour
{
    // Toggles sharing a non-zero group are exclusive: turning one on turns the others off.
    public int group;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [SerializeField]
    private bool mValue;

    public bool value
    {
        get { return mValue; }
        set { Set(value, true); }
    }

    public void Set(bool state, bool notify)
    {
        if (state == mValue)
        {
            return;
        }
        if (state && group != 0)
        {
            foreach (GameObject go in PlayerLoop.AllObjects())
            {
                UIToggle other = go.GetComponent<UIToggle>();
                if (other != null && other != this && other.group == group && other.enabled && go.activeInHierarchy)
                {
                    other.Set(false, notify);
                }
            }
        }
        mValue = state;
        if (notify)
        {
            EventDelegate.Execute(onChange);
        }
    }

    // A click flips an enabled toggle, but does not turn off the on toggle of a group.
    internal void OnClick()
    {
        if (enabled && !(group != 0 && mValue))
        {
            value = !mValue;
        }
    }
}

public class UIInput : MonoBehaviour
{
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [SerializeField]
    private string mValue = "";

    public string value
    {
        get { return mValue; }
        set
        {
            value = value ?? "";
            if (value != mValue)
            {
                mValue = value;
                EventDelegate.Execute(onChange);
            }
        }
    }
}

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);

    public VoidDelegate onClick;
    public BoolDelegate onHover;

    public static UIEventListener Get(GameObject go) => go.GetComponent<UIEventListener>() ?? go.AddComponent<UIEventListener>();
}
