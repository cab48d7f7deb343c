/*
 * Smashes a networked prop once, on the server, when it is hit hard enough or exploded, then
 * replays the smash on every peer through one RPC. ClientSmash hides the prop, notifies callback
 * components within effectRadius and gathers nearby characters into a static list, then hands both
 * to the two OnSmashedLocal overloads for subclasses.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public abstract class WizardPropSmashable : HawkNetworkSubBehaviour, IExplode, IModExplode
{
  [SerializeField] private float breakForce = 15f;

  [SerializeField, EventRef] private string brakeSound = "event:/Impacts/Impacts_VaseSmash";

  [SerializeField] private float effectRadius = 10f;

  private byte RPC_CLIENT_SMASH;

  [SerializeField] private BaseParticleInstance smashFXPrefab;

  /// <summary>
  /// Set only on the server, so repeated hits send one RPC and one Destroy.
  /// </summary>
  private bool bSmashed;

  public override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    RPC_CLIENT_SMASH = networkObject.RegisterRPC(ClientSmash);
  }

  private void OnCollisionEnter(Collision collision)
  {
    if (!gameObject.activeInHierarchy || networkObject == null)
    {
      return;
    }

    // With breakForce 15, a hit at relative speed 15 smashes; 14.9 does not.
    if (collision.relativeVelocity.magnitude >= this.breakForce)
    {
      ServerSmash();
    }
  }

  private void ServerSmash()
  {
    if (networkObject != null && networkObject.IsServer() && !bSmashed)
    {
      bSmashed = true;
      networkObject.SendRPC(RPC_CLIENT_SMASH, RPCRecievers.All);
      networkObject.Destroy(3f);
    }
  }

  // Called from mods
  public void Explode(ExplodeData data)
  {
    // The data is ignored; the same server and once-only checks apply.
    ServerSmash();
  }  

  protected virtual void OnSmashedLocal(Collider[] colliders)
  {
  }

  protected abstract void OnSmashedLocal(List<CharacterCustomize> affectedCharacters);

  /// <summary>
  /// Destroys each T one per frame, since Unity defers Destroy to the end of the frame and
  /// GetComponent would otherwise keep returning the same component.
  /// </summary>
  protected IEnumerator MakeSureThereIsNoInstances<T>(CharacterCustomize characterCustomize)
    where T : MonoBehaviour
  {
    while (true)
    {
      if (!characterCustomize)
      {
        break;
      }

      var component = characterCustomize.GetComponent<T>();
      if (!component)
      {
        break;
      }

      Destroy(component);
      yield return null;
    }
  }

  private void ClientSmash(HawkNetReader reader, HawkRPCInfo info)
  {
    this.smashFXPrefab.PopPlayPush();
    // Hiding the prop stops further collisions on this peer and leaves it unable to run
    // coroutines.
    gameObject.SetActive(false);

    if (AffectedGameObjectsCache == null)
    {
      AffectedGameObjectsCache = new List<CharacterCustomize>();
    }

    AffectedGameObjectsCache.Clear();

    // A callback object with several colliders in range is notified only once.
    var hashSet = new HashSet<IWizardPropSmashableCallback>();
    var colliders = Physics.OverlapSphere(this.transform.position, this.effectRadius, int.MaxValue,
      QueryTriggerInteraction.Collide);
    foreach (var collider in colliders)
    {
      IWizardPropSmashableCallback comp = collider.GetComponentInParent<IWizardPropSmashableCallback>();
      if (comp != null)
      {
        if (hashSet.Add(comp))
        {
          comp.OnSmashedWizardPotion(this);
        }
      }
    }

    var characterCustomizes = GameObject.FindObjectsOfType<CharacterCustomize>();
    foreach (var characterCustomize in characterCustomizes)
    {
      var skinnedMeshRenderer = characterCustomize.GetSkinnedMeshRenderer();

      if (skinnedMeshRenderer && skinnedMeshRenderer.rootBone)
      {
        if (Vector3.Distance(this.transform.position, skinnedMeshRenderer.rootBone.position) <= this.effectRadius)
        {
          AffectedGameObjectsCache.Add(characterCustomize);
        }
      }
    }

    this.OnSmashedLocal(colliders);
    this.OnSmashedLocal(AffectedGameObjectsCache);
  }

  /// <summary>
  /// Shared and cleared by every smash, so it must not be kept after OnSmashedLocal returns.
  /// </summary>
  private static List<CharacterCustomize> AffectedGameObjectsCache;

  private void OnDrawGizmosSelected()
  {
    Gizmos.color = Color.red;
    Gizmos.DrawWireSphere(this.transform.position, this.effectRadius);
  }
}
