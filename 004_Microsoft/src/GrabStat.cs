using System;
using System.Collections.Generic;
using ModWobblyLife;
using UnityEngine;
using HawkNetworking;

/// <summary>
/// Simple class to handle grabbing functionality
/// NOTES: Not networked
/// </summary>
[DisallowMultipleComponent]
public class GrabStat : MonoBehaviour, IGrabInteract, IModGrabbable
{
    /// <summary>
    /// Event when a player begins grabbing this object
    /// </summary>
    public Action<PlayerCharacter, RagdollHandJoint> onFirstGrab;
    
    /// <summary>
    /// Event when the last player has stopped grabbing this object
    /// </summary>
    public Action<PlayerCharacter, RagdollHandJoint> onLastRelease;

    public Action<PlayerCharacter, RagdollHandJoint> onGrab;
    public Action<PlayerCharacter, RagdollHandJoint> onRelease;
    
    /// <summary>
    /// One entry per grabbing hand in grab order: index 0 is the first grabber and the last index
    /// the most recent. Destroyed hands stay until pruned.
    /// </summary>
    private List<RagdollHandJoint> handJoints = new List<RagdollHandJoint>();

    /// <summary>
    /// Counts hands per character, so a player holding with both hands is one entry with the value
    /// 2.
    /// </summary>
    private Dictionary<PlayerCharacter, int> charactersGrabbing = new Dictionary<PlayerCharacter, int>();
    
    private bool bIsGrabbable = true;
    
    /// <summary>
    /// Forcefully ungrab all objects
    /// </summary>
    public void ForceUngrabAll()
    {
        // Runs backwards so the loop still works if ForceUngrab removes entries through
        // OnPlayerArmRelease.
        for (int i = handJoints.Count - 1; i >= 0; i--)
        {
            var handJoint = handJoints[i];
            if (!handJoint)
            {
                continue;
            }
            
            handJoint.ForceUngrab();
        }
    }
    
    /// <summary>
    /// Internal on first grabbed
    /// </summary>
    /// <param name="character"></param>
    /// <param name="handJoint"></param>
    protected virtual void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onFirstGrab?.Invoke(character, handJoint);
    }
    
    /// <summary>
    /// Internal on last released
    /// </summary>
    /// <param name="character"></param>
    /// <param name="handJoint"></param>
    protected virtual void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onLastRelease?.Invoke(character, handJoint);
    }

    /// <summary>
    /// Sets if this object can be grabbed
    /// </summary>
    /// <param name="bIsGrabbable"></param>
    public void SetIsGrabbable(bool bIsGrabbable)
    {
        this.bIsGrabbable = bIsGrabbable;
        
        // If its no longer grabbable, forcefully ungrab it
        if (!bIsGrabbable)
        {
            // The same backward loop as ForceUngrabAll, run only when grabbing is turned off.
            for (int i = handJoints.Count - 1; i >= 0; i--)
            {
                var handJoint = handJoints[i];
                if (!handJoint)
                {
                    continue;
                }
            
                handJoint.ForceUngrab();
            }
        }
    }

    /// <summary>
    /// Returns if this object is grabbable
    /// </summary>
    /// <returns></returns>
    public virtual bool IsGrabbable()
    {
        return bIsGrabbable;
    }
    
    /// <summary>
    /// Returns if this object is being grabbed
    /// </summary>
    /// <returns></returns>
    public bool IsPlayersGrabbing()
    {
        // Destroyed hand joints are pruned first, because Unity's bool check is false for them.
        handJoints.RemoveAll((x) => !x);
        
        return handJoints.Count != 0;
    }
    
    /// <summary>
    /// Returns how many players are grabbing
    /// </summary>
    /// <returns></returns>
    public int GetPlayersGrabbingCount()
    {
        // Counts characters, not hands, and does not prune destroyed joints.
        return charactersGrabbing.Count;
    }

    /// <summary>
    /// Returns how many hand joints are grabbing
    /// </summary>
    /// <returns></returns>
    public int GetHandJointsGrabbingCount()    
    {
        // Not pruned, so destroyed joints can still be counted.
        return handJoints.Count;
    }

    /// <summary>
    /// Returns the grabber that was the most recent to grab this object
    /// </summary>
    /// <returns></returns>
    public PlayerCharacter GetLastGrabber()
    {
        handJoints.RemoveAll((x) => !x);
        
        if (handJoints.Count > 0)
        {
            return handJoints[^1].GetPlayerCharacter();
        }
        
        return null;
    }

    /// <summary>
    /// Returns the first grabber
    /// </summary>
    /// <returns></returns>
    public PlayerCharacter GetFirstGrabber()
    {
        handJoints.RemoveAll((x) => !x);

        if (handJoints.Count > 0)
        {
            return handJoints[0].GetPlayerCharacter();
        }
        
        return null;
    }
    
    public virtual void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // onGrab fires before the lists change, so listeners see the previous counts.
        onGrab?.Invoke(character, handJoint);
        
        handJoints.Add(handJoint);
        if (charactersGrabbing.TryGetValue(character, out var numHands))
        {
            charactersGrabbing[character] = ++numHands;
        }
        else
        {
            charactersGrabbing.Add(character, 1);
        }

        // A count of 1 after adding means this is the first hand, so OnFirstGrab fires once per
        // grab session.
        if (handJoints.Count == 1)
        {
            OnFirstGrab(character, handJoint);
        }
    }

    public virtual void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onRelease?.Invoke(character, handJoint);
        
        handJoints.Remove(handJoint);
        // Only characters already counted are decremented, so a duplicate release never adds an
        // entry.
        if (charactersGrabbing.TryGetValue(character, out var numHands))
        {
            charactersGrabbing[character] = --numHands;
            if (numHands <= 0)
            {
                // Removed at zero, so GetPlayersGrabbingCount counts only players still holding.
                charactersGrabbing.Remove(character);
            }
        }
        
        // Fires on any release that leaves the list empty, including one for a hand that was never
        // added.
        if (handJoints.Count == 0)
        {
            OnLastRelease(character, handJoint);
        }
    }

    /// <summary>
    /// Returns all grabbing hands
    /// </summary>
    /// <returns></returns>
    public List<RagdollHandJoint> GetGrabbingHands()
    {
        // Returns the live list, not a copy, so changes by callers alter this object's grab state.
        return handJoints;
    }
}
