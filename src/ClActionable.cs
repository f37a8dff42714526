/*
 * Base for anything that offers a context action list. Initialize rebuilds the list from scratch,
 * and subclasses call base RefreshActions first, then append their own entries.
 */
using UnityEngine;
using System.Collections.Generic;

public class ClActionable : MonoBehaviour {
    public List<Action> actions;
    public virtual void RefreshActions() {
        actions = new List<Action>();
    }
    
    public virtual void Initialize() {
        RefreshActions();
    }
    
    protected bool TrueTest() {//Action Test
        return true;
    }
}
