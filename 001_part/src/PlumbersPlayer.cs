/*
 * Reads keyboard input each frame, applies it to a 2D rigidbody in fixed steps, and watches
 * whether the water has reached the head. Trigger contact with the water stores the water
 * reference. Once the head is inside the water bounds, physics stops and the body turns and floats
 * to the water's top. Two seconds later it asks the arcade machine for the menu, and it repeats
 * that request every two seconds while it remains.
 */
using UnityEngine;

/// <summary>
/// Carries input from Update to FixedUpdate; the jump flag stays set until a physics step consumes
/// it.
/// </summary>
struct PlumbersPlayerInput
{
    public float movement;
    public bool bJump;

}

public class PlumbersPlayer : MonoBehaviour
{

    [SerializeField]
    private Transform headTransform;
    
    [SerializeField]
    private float speed = 8.0f;

    [SerializeField]
    private float jumpMul = 15.0f;

    [SerializeField]
    private Animator animator;

    private PlumbersPlayerInput input;

    private Rigidbody2D rigidbody2D;

    private PlumbersWater plumbersWater;

    private bool bDead = false;

    private float timeSinceDead = 0.0f;
    
    private void Awake()
    {
        rigidbody2D = GetComponent<Rigidbody2D>();
    }

    private void Update()
    {
        if (!bDead)
        {
            UpdateInput();
        }

        UpdateWater();
    }

    private void UpdateInput()
    {
        input.movement = Input.GetAxis("Horizontal");

        // Latching the press here keeps it from being lost in frames where no FixedUpdate runs.
        if (Input.GetKeyDown(KeyCode.Space))
        {
            input.bJump = true;
        }
    }

    private void UpdateWater()
    {
        if (plumbersWater)
        {
            if (!bDead)
            {
                // if wtree is contact
                if (plumbersWater.GetWaterBounds().Contains(headTransform.position))
                {
                    // lose
                    bDead = true;
                    // With simulation off, the body no longer moves under physics, so the lerps
                    // below drive the transform directly.
                    rigidbody2D.simulated = false;
                    timeSinceDead = Time.time;
                }
            }
            else 
            {
                Bounds bounds = plumbersWater.GetWaterBounds();

                // RotateToTop
                Quaternion topRot = Quaternion.AngleAxis(-90.0f, Vector3.forward);
                transform.rotation = Quaternion.Slerp(transform.rotation, topRot, Time.deltaTime);
                
                // Into Top of water
                Vector3 newPos = transform.position;
                // Center plus half height is the top edge of the water bounds.
                newPos.y = bounds.center.y + bounds.extents.y;
                transform.position = Vector3.Lerp(transform.position, newPos, Time.deltaTime * 3.0f);

                // Go back to menu
                if (Time.time - timeSinceDead > 2.0f)
                {
                    // Resetting the timer spaces further menu requests two seconds apart.
                    timeSinceDead = Time.time;

                    // find machine
                    ArcadeMachinePlumbers plumbers = UnityExtensions.FindObjectOfTypeInScene<ArcadeMachinePlumbers>(gameObject);
                    if (plumbers)
                    {
                        plumbers.ReturnToMainMenu();
                    }
                }
            }
        }
    }

    private void FixedUpdate()
    {
        SimulateMovement();
    }

    private void SimulateMovement()
    {
        Vector3 v = rigidbody2D.velocity;
        v.x = input.movement * speed;
        rigidbody2D.velocity = v;

        animator.SetFloat("Speed", input.movement);
        
        // Rising uses normal gravity and falling uses double, so the descent is faster than the
        // climb.
        if (v.y > 0)
        {
            rigidbody2D.gravityScale = 1.0f;
        }
        else 
        {
            rigidbody2D.gravityScale = 2.0f;
        }

        if (input.bJump)
        {
            input.bJump = false;

            rigidbody2D.AddForce(Vector2.up * jumpMul, ForceMode2D.Impulse);
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        PlumbersWater plumbersWater = collision.GetComponentInParent<PlumbersWater>();
        if (plumbersWater)
        {
            this.plumbersWater = plumbersWater;
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        // Exits reported after death, while physics is disabled, are ignored so the water
        // reference survives and the float sequence keeps running.
        if (!rigidbody2D.simulated)
        {
            return;
        }

        PlumbersWater plumbersWater = collision.GetComponentInParent<PlumbersWater>();
        if (plumbersWater)
        {
            this.plumbersWater = null;
        }
    }
    
}
