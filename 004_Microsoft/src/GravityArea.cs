/*
 * Defines trigger volumes that replace normal gravity for the non-kinematic rigidbodies inside
 * them. BaseGravityArea takes collider enters and exits from a linked ColliderTriggerEvent or its
 * own trigger messages, and counts them per network behaviour and per rigidbody. On a body's first
 * entry it gives the body a GravityRigidbody, which picks the current area among overlapping ones
 * by priority; the current area lists the body in gravityRigidbodies. Each FixedUpdate the
 * subclass's UpdateGravity adds, as acceleration, the area's gravity minus Physics.gravity to
 * awake, moving, gravity-using bodies in that list. DefaultGravityArea has the lowest possible
 * priority; GravityArea has a set priority and runtime-settable gravity.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public abstract class BaseGravityArea : MonoBehaviour, IPhysicsCullingCallback
{
	[SerializeField]
	private ColliderTriggerEvent colliderTrigger;

	/// <summary>
	/// Built once in the constructor so a single delegate instance serves both AddCallback and
	/// RemoveCallback, with no new delegate per call.
	/// </summary>
	private System.Action<HawkNetworkBehaviour> onNetworkBehaviourDestoryedCallback;

	/// <summary>
	/// Number of overlapping non-trigger colliders per network behaviour; the onDestroy callback is
	/// added when the count goes from 0 to 1 and removed when it falls to 0. Example: a behaviour
	/// entering with two colliders reaches 2, and one exit leaves 1 with the callback still
	/// registered.
	/// </summary>
	private Dictionary<HawkNetworkBehaviour, int> enteredBehaviours = new Dictionary<HawkNetworkBehaviour, int>();

	/// <summary>
	/// Same counting per rigidbody: the body enters the area on its first collider and exits on its
	/// last.
	/// </summary>
	private Dictionary<Rigidbody, int> enteredBodies = new Dictionary<Rigidbody, int>();

	/// <summary>
	/// Bodies for which this area is current, maintained by GravityRigidbody through
	/// AddToGravityPhysics and RemoveFromGravityPhysics and walked by UpdateGravity.
	/// </summary>
	protected List<GravityRigidbody> gravityRigidbodies = new List<GravityRigidbody>();

	/// <summary>
	/// Reused buffer so OnNetworkBehaviourDestroyed does not allocate a list each time.
	/// </summary>
	private List<Rigidbody> rigidbodiesCache = new List<Rigidbody>();


	public BaseGravityArea()
	{
		onNetworkBehaviourDestoryedCallback = OnNetworkBehaviourDestroyed;
	}

    protected virtual void Awake()
    {
        if (colliderTrigger)
        {
			colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
			colliderTrigger.onTriggerExit.AddListener(OnColliderTriggerExit);
        }
	}

	protected virtual void OnEnable()
	{

	}

	protected virtual void OnDisable()
	{
		foreach (KeyValuePair<Rigidbody, int> item in enteredBodies)
		{
            if (item.Key)
            {
				// Exit is passed false because enteredBodies cannot be changed while it is
				// enumerated; it is cleared in one step afterwards.
				Exit(item.Key, false);
            }
		}

		enteredBodies.Clear();
	}

	protected virtual void OnValidate()
	{

	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider other)
    {
        // Trigger colliders never count, on enter or on exit.
        if (other.isTrigger)
        {
			return;
        }

        Rigidbody rigidbody = other.attachedRigidbody;
        // Bodies without a rigidbody or that are kinematic are not tracked.
        if (rigidbody && rigidbody.isKinematic == false)
        {
			// GetComponentInParent searches the body's own object and its parents; a callback that
			// refuses the area, as IgnoreGravityArea does, stops the body here before any
			// counting.
			IGravityAreaObjectCallback objectCallback = rigidbody.GetComponentInParent<IGravityAreaObjectCallback>();
			if (objectCallback != null)
			{
                if (!objectCallback.IsAllowedInGravityArea(this))
                {
					return;
                }
			}

			HawkNetworkBehaviour networkBehaviour = rigidbody.GetComponentInParent<HawkNetworkBehaviour>();
            // Bodies with no HawkNetworkBehaviour above them are never tracked.
            if (networkBehaviour)
            {
				if (!IsAllowed(networkBehaviour))
				{
					return;
				}

				if (enteredBehaviours.ContainsKey(networkBehaviour) == false)
				{
					enteredBehaviours.Add(networkBehaviour, 1);
					OnEntered(networkBehaviour);
				}
                else
                {
					enteredBehaviours[networkBehaviour] = enteredBehaviours[networkBehaviour] + 1;
                }

                
				if (enteredBodies.ContainsKey(rigidbody) == false)
				{
					// The GravityRigidbody is added on the first entry into any area and reused
					// afterwards; SetRigidbody points it at the body this collider belongs to.
					GravityRigidbody gravityRigidbody = rigidbody.gameObject.GetOrAddComponent<GravityRigidbody>();
					gravityRigidbody.SetRigidbody(rigidbody);

					enteredBodies.Add(rigidbody, 1);
					OnEntered(gravityRigidbody);

					if (objectCallback != null)
					{
						objectCallback.OnEntered(this);
					}
				}
                else
				{
					enteredBodies[rigidbody] = enteredBodies[rigidbody] + 1;
				}
			}
		}
	}

	private void OnColliderTriggerExit(ColliderTriggerEvent triggerEvent, Collider other)
	{
		if (other.isTrigger)
		{
			return;
		}

		Rigidbody rigidbody = other.attachedRigidbody;
		if (rigidbody)
		{
			HawkNetworkBehaviour networkBehaviour = rigidbody.GetComponentInParent<HawkNetworkBehaviour>();
			if (networkBehaviour)
			{
                // IsAllowed is checked again on exit, so a behaviour rejected on enter is not
                // decremented.
                if (!IsAllowed(networkBehaviour))
                {
					return;
                }

                if (enteredBehaviours.ContainsKey(networkBehaviour))
				{
					int referenceCount = enteredBehaviours[networkBehaviour] - 1;
					enteredBehaviours[networkBehaviour] = referenceCount;

					if (referenceCount <= 0)
					{
						enteredBehaviours.Remove(networkBehaviour);
						this.OnExited(networkBehaviour);
					}
				}

                // The rigidbody count is decremented separately; at zero Exit removes it and
                // notifies the GravityRigidbody and any object callback.
                if (enteredBodies.ContainsKey(rigidbody))
				{
					int referenceCount = enteredBodies[rigidbody] - 1;
					enteredBodies[rigidbody] = referenceCount;

					if (referenceCount <= 0)
					{
						Exit(rigidbody);
					}
				}
			}
		}
	}

	/// <summary>
	/// bRemoveFromList is false only when the caller is enumerating enteredBodies and clears it
	/// afterwards.
	/// </summary>
	private void Exit(Rigidbody rigidbody, bool bRemoveFromList = true)
	{
		GravityRigidbody gravityRigidbody = rigidbody.gameObject.GetComponent<GravityRigidbody>();
		if (bRemoveFromList)
		{
			enteredBodies.Remove(rigidbody);
		}

		OnExited(gravityRigidbody);

		IGravityAreaObjectCallback objectCallback = rigidbody.GetComponentInParent<IGravityAreaObjectCallback>();
		if (objectCallback != null)
		{
			objectCallback.OnExited(this);
		}
	}

	/// <summary>
	/// Trigger messages on this object feed the same path as ColliderTriggerEvent, with a null
	/// event.
	/// </summary>
	private void OnTriggerEnter(Collider other)
	{
		OnColliderTriggerEnter(null, other);
	}

	private void OnTriggerExit(Collider other)
	{
		OnColliderTriggerExit(null, other);
	}

	private void OnEntered(HawkNetworkBehaviour networkBehaviour)
	{
		networkBehaviour.onDestroy.AddCallback(onNetworkBehaviourDestoryedCallback);
	}

	private void OnExited(HawkNetworkBehaviour networkBehaviour)
	{
		networkBehaviour.onDestroy.RemoveCallback(onNetworkBehaviourDestoryedCallback);
	}

	/// <summary>
	/// When a tracked behaviour is destroyed, every rigidbody under it, inactive ones included,
	/// that this area counted is dropped at once whatever its count, and its GravityRigidbody exits
	/// the area.
	/// </summary>
	private void OnNetworkBehaviourDestroyed(HawkNetworkBehaviour networkBehaviour)
	{
		rigidbodiesCache.Clear();
		networkBehaviour.GetComponentsInChildren(true, rigidbodiesCache);

		enteredBehaviours.Remove(networkBehaviour);
		OnExited(networkBehaviour);

        foreach (Rigidbody rigidbody in rigidbodiesCache)
        {
			GravityRigidbody gravityRigidbody = rigidbody.GetComponent<GravityRigidbody>();
			if (enteredBodies.Remove(rigidbody))
			{
				OnExited(gravityRigidbody);
			}
		}
	}

	private void OnEntered(GravityRigidbody gravityRigidbody)
	{
		gravityRigidbody.EnterGravityArea(this);
	}

	private void OnExited(GravityRigidbody gravityRigidbody)
	{
		gravityRigidbody.ExitGravityArea(this);
	}

	public void AddToGravityPhysics(GravityRigidbody gravityRigidbody)
	{
		gravityRigidbodies.Add(gravityRigidbody);
	}

	public void RemoveFromGravityPhysics(GravityRigidbody gravityRigidbody)
	{
		gravityRigidbodies.RemoveSwapBack(gravityRigidbody);
	}

	private void FixedUpdate()
	{
		UpdateGravity();
	}

	protected abstract void UpdateGravity();

	public abstract Vector3 GetForceGravity(Vector3 position);

	public abstract Vector3 GetGravity(Vector3 position);

	public abstract int GetPriority();

	/// <summary>
	/// Override to exclude behaviours; it is consulted on both enter and exit.
	/// </summary>
	protected virtual bool IsAllowed(HawkNetworkBehaviour networkBehaviour)
	{
		return true;
	}

	public void OnPhysicsCollidersEnabled()
	{
	}

	/// <summary>
	/// IPhysicsCullingCallback hook: every tracked body exits and all three collections are
	/// cleared, so tracking starts empty afterwards.
	/// </summary>
	public void OnPhysicsCollidersDisabled()
	{
		foreach (KeyValuePair<Rigidbody, int> item in enteredBodies)
		{
			if (item.Key)
			{
				Exit(item.Key, false);
			}
		}

		enteredBodies.Clear();
		enteredBehaviours.Clear();

		gravityRigidbodies.Clear();
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}
}

/// <summary>
/// Background area with priority int.MinValue, so any other area a body enters becomes current over
/// it.
/// </summary>
public class DefaultGravityArea : BaseGravityArea
{
	[SerializeField]
	private Vector3 gravity = new Vector3(0.0f, -19.62f, 0.0f);

	/// <summary>
	/// Extra acceleration on top of Unity's own gravity: with gravity (0, -19.62, 0) and
	/// Physics.gravity (0, -9.81, 0) it is (0, -9.81, 0), for a net -19.62. It is computed once in
	/// Awake, so later changes to either value are not picked up.
	/// </summary>
	private Vector3 forceGravity;


	protected override void Awake()
	{
		base.Awake();

		// Default gravity area only handles forcing gravity over the normal physics
		forceGravity = this.gravity - Physics.gravity;
	}

	protected override void OnValidate()
	{
		base.OnValidate();
	}

	protected override void UpdateGravity()
	{
		foreach (GravityRigidbody gravityRigidbody in gravityRigidbodies)
		{
            // Only bodies with a single active area entry, which can only be this one, get force
            // here.
            if (gravityRigidbody.IsInsideOnlyDefaultGravityArea())
			{
				Rigidbody rigidbody = gravityRigidbody.GetRigidbody();
				// Unity applies Physics.gravity only to awake bodies with useGravity set, so the
				// added difference follows the same rule.
				if (!rigidbody.IsSleeping() && rigidbody.useGravity)
				{
                    // A sqrMagnitude above 0.001 means a speed above about 0.032 units per second;
                    // bodies at rest are not pushed.
                    if (rigidbody.velocity.sqrMagnitude > 0.001f)
					{
						Vector3 force = GetForceGravity(rigidbody.position);
						gravityRigidbody.ApplyVelocity(force);
                    }
				}
            }
		}
	}

    public override int GetPriority()
    {
        return int.MinValue;
    }

    public override Vector3 GetGravity(Vector3 position)
    {
		return gravity;
    }

    public override Vector3 GetForceGravity(Vector3 position)
	{
		return forceGravity;
	}
}

/// <summary>
/// Area with an inspector-set priority and gravity that can be changed at runtime through
/// SetGravity.
/// </summary>
public class GravityArea : BaseGravityArea
{
	[SerializeField]
	private Vector3 gravity = new Vector3(0.0f, -19.62f, 0.0f);

	[SerializeField]
	[Tooltip("The higher number is prioritised over lower numbers")]
	private int priority = 0;

	private Vector3 forceGravity;


	protected override void Awake()
	{
		base.Awake();

		SetGravity(this.gravity);
	}

    protected override void OnValidate()
	{
		base.OnValidate();
	}

    protected override void UpdateGravity()
    {
        // Unlike DefaultGravityArea, every listed body gets the force, since a body is listed only
        // in its current area.
        foreach (GravityRigidbody gravityRigidbody in gravityRigidbodies)
        {
			Rigidbody rigidbody = gravityRigidbody.GetRigidbody();
			if (rigidbody.IsSleeping() == false && rigidbody.useGravity == true)
            {
				if (rigidbody.velocity.sqrMagnitude > 0.001f)
				{
					Vector3 force = GetForceGravity(rigidbody.position);
					gravityRigidbody.ApplyVelocity(force);
				}
			}
		}
	}

    /// <summary>
    /// Physics.gravity is read at call time, so forceGravity reflects it only as of the last call.
    /// </summary>
    public void SetGravity(Vector3 gravity)
    {
        this.gravity = gravity;
		forceGravity = gravity - Physics.gravity;
	}

	public override Vector3 GetForceGravity(Vector3 position)
	{
		return forceGravity;
	}

	public override Vector3 GetGravity(Vector3 position)
	{
		return gravity;
	}

	public override int GetPriority()
	{
		return priority;
	}
}
