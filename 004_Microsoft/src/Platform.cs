/*
 * Tracks DynamicObjects touching the platform, through collisions and optionally trigger
 * colliders, with a contact count per object. A coroutine measures the platform's velocity from
 * its rigidbody's position change each fixed step and, when a subclass makes
 * IsPropsSpeedOverridden return true, passes that velocity to each tracked object.
 * CheckServerCoroutine runs it only while objects are tracked or handles are registered through
 * AddOnObject, and stops it once both are empty. Subclasses can change the reported velocity, the
 * override flag and what SetActive does.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class Platform : MonoBehaviour
{
    [SerializeField]
    private bool bUsePlatformPhysics = true;
    [SerializeField]
    private bool bUseTriggerColliders = false;

    protected Rigidbody rigidbody;
    private Vector3 previousPosition;
    private Vector3 velocity;

    private Dictionary<DynamicObject, int> dynamicObjects_Dic = new Dictionary<DynamicObject, int>();
    private List<DynamicObject> dynamicObjects = new List<DynamicObject>();

    private Coroutine serverHandleCoroutine;
    private HashSet<object> onHandles = new HashSet<object>();

    protected virtual void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        previousPosition = rigidbody.position;
    }

    protected virtual void Reset()
    {
        if (!GetComponent<Rigidbody>())
        {
            gameObject.AddComponent<Rigidbody>();
        }
    }

    void OnDisable()
    {
        // Drops the handle so a later CheckServerCoroutine starts a new coroutine.
        serverHandleCoroutine = null;
    }

    IEnumerator ServerHandleSimulatePlatformPhysics()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        // Resets the baseline so the first velocity covers one step, not the time since the
        // coroutine last ran.
        previousPosition = rigidbody.position;
        while (true)
        {
            yield return fixedUpdate;

            float frameTime = Time.fixedDeltaTime;
            Vector3 currentPosition = rigidbody.position;

            //Calculate velocity generatly to be accurate
            velocity = currentPosition - previousPosition;
            // Example: moving 0.04 along x in a 0.02 s step gives an x velocity of 2.
            velocity.x /= frameTime;
            velocity.y /= frameTime;
            velocity.z /= frameTime;
            previousPosition = currentPosition;

            //We have something to do, do it here
            if (IsPropsSpeedOverridden())
            {
                Vector3 platformVelocity = GetVelocity();
                // Squared magnitude: a velocity of (3, 0, 4) gives 25, not 5.
                float platformSpeed = platformVelocity.sqrMagnitude;
                for (int i = 0; i < dynamicObjects.Count; i++)
                {
                    DynamicObject dyn = dynamicObjects[i];
                    if (dyn) dyn.SimulatePlatformPhysics(this, platformVelocity, platformSpeed);
                }
            }
        }
    }

    private void CheckServerCoroutine()
    {
        if (dynamicObjects.Count > 0 || onHandles.Count > 0)
        {
            // StartCoroutine cannot run on an inactive object, so the start waits until the object
            // is active and something calls this again.
            if (serverHandleCoroutine == null && gameObject.activeInHierarchy)
                serverHandleCoroutine = StartCoroutine(ServerHandleSimulatePlatformPhysics());
        }
        else if (serverHandleCoroutine != null)
        {
            StopCoroutine(serverHandleCoroutine);
            serverHandleCoroutine = null;
        }
    }

    public void AddOnObject(object handle)
    {
        onHandles.Add(handle);
        // Only the change from empty to one handle needs a check; re-adding a handle already held
        // leaves the set unchanged.
        if (onHandles.Count == 1) CheckServerCoroutine();
    }

    public void RemoveOnObject(object handle)
    {
        onHandles.Remove(handle);
        // The coroutine keeps running if objects are still tracked, as CheckServerCoroutine tests
        // both sets.
        if (onHandles.Count == 0) CheckServerCoroutine();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!bUseTriggerColliders) return;
        Enter(other.gameObject);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!bUseTriggerColliders) return;
        Exit(other.gameObject);
    }

    private void OnCollisionEnter(Collision collision)
    {
        Enter(collision.gameObject);
    }

    private void Enter(GameObject gameObject)
    {
        DynamicObject dynamicObject = gameObject.GetComponentElseParent<DynamicObject>();
        if (dynamicObject)
        {
            // Each further contact of an object already tracked, such as a second collider, only
            // raises its count.
            if (dynamicObjects_Dic.TryGetValue(dynamicObject, out int count))
            {
                dynamicObjects_Dic[dynamicObject]++;
                return;
            }

            //Add object
            dynamicObjects_Dic.Add(dynamicObject, 1);
            dynamicObjects.Add(dynamicObject);

            CheckServerCoroutine();
        }
    }

    private void Exit(GameObject gameObject)
    {
        DynamicObject dynamicObject = gameObject.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && dynamicObjects_Dic.TryGetValue(dynamicObject, out int count))
        {
            // Example: two contacts give a count of 2, and the object is dropped only on the
            // second exit.
            if (--dynamicObjects_Dic[dynamicObject] <= 0)
            {
                //Remove object
                dynamicObjects_Dic.Remove(dynamicObject);
                dynamicObjects.Remove(dynamicObject);

                if (dynamicObjects.Count == 0) CheckServerCoroutine();
            }
        }
    }

    private void OnCollisionExit(Collision collision)
    {
        Exit(collision.gameObject);
    }

    public virtual Vector3 GetVelocity()
    {
        // Velocity is still measured when platform physics is off; only the reported value becomes
        // zero.
        if (!bUsePlatformPhysics) return Vector3.zero;

        return velocity;
    }

    public virtual bool IsPropsSpeedOverridden()
    {
        return false;
    }

    public Rigidbody GetRigidbody()
    {
        // Fetches the rigidbody on demand for callers that run before Awake.
        if(!rigidbody) rigidbody = GetComponent<Rigidbody>();
        return rigidbody;
    }

    public bool IsActive()
    {
        return enabled;
    }

    public void SetActive(bool enabled)
    {
        // IsActive and IsUsingPlatformPhysics both read this enabled flag.
        this.enabled = enabled;
        SetActive_Internal(enabled);
    }

    protected virtual void SetActive_Internal(bool enabled)
    {
    }

    public bool IsUsingPlatformPhysics()
    {
        return bUsePlatformPhysics && enabled;
    }
}
