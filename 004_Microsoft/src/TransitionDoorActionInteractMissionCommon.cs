/*
 * Door interaction that also requires each configured mission requirement to be met, after the
 * base isInteractable check passes.
 */
using HawkNetworking;
using UnityEngine;

public class TransitionDoorActionInteractMissionCommon : TransitionDoorActionInteract
{
  [SerializeField] MissionCommonComponentRequirement[] requirements;

  protected override bool IsAllowedToEnter(PlayerController playerController)
  {
    bool bBase = base.IsAllowedToEnter(playerController);
    if (!bBase) return false;

    // Any unmet requirement blocks entry; an empty array adds no condition.
    foreach (MissionCommonComponentRequirement requirement in requirements)
    {
      if (!requirement.IsRequirementsMet()) return false;
    }

    return true;
  }
}
